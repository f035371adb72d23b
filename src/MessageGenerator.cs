/*
 * Builds the XML strings returned to clients, mostly by string concatenation. The
 * GenerateXMLReturnValue overloads turn return values or (type, name, value) parameter tuples into
 * AnyData, Parameter and ParameterSet fragments through the private StartTag, CreateTag and EndTag
 * helpers. They wrap the result with AddMainFrames unless insertHeader is false.
 * GenerateStatusEventMessage serializes a SiLAStatusEvent with XmlSerializer instead, and
 * FormatXml re-parses a string to drop whitespace between elements. Only the tag-name fields are
 * kept as state, so the static methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace Brimerel.MIP.AI.AIServices
{
    public class MessageGenerator
    {
        private static string XML_HEADER = @"<?xml version=""1.0"" encoding=""utf-8""?>";
        private static string XML_MAIN_TAG = "ResponseData";
        private static string XML_RETURNCODE = "returnCode";
        private static string XML_MESSAGE = "message";
        private static string XML_DURATION = "duration";
        private static string XML_DEVICECLASS = "deviceClass";
        private static string XML_ANYDATA = "AnyData";
        private static string XML_PARAMETER = "Parameter";
        private static string XML_PARAMETERSET = "ParameterSet";

        public MessageGenerator()
    {
    }

        #region Helper functions

        /// <summary>
        /// Example: AddMainFrames("&lt;x/&gt;") yields the XML declaration followed by
        /// &lt;ResponseData&gt;&lt;x/&gt;&lt;/ResponseData&gt;, so a framed string cannot be framed
        /// again inside another document.
        /// </summary>
        public static string AddMainFrames(string xml)
        {
            return MessageGenerator.XML_HEADER + StartTag(XML_MAIN_TAG) + xml + EndTag(XML_MAIN_TAG);
        }

        /// <summary>
        /// Generates the XML Return Value 
        /// Single Value return
        /// </summary>
        /// <param name="returnValues"></param>
        /// <param name="insertHeader"></param>
        /// <returns></returns>
        public static string GenerateXMLReturnValue(SiLAReturnValue returnValues, bool insertHeader = true)
        {

            // The four children always come in this order, e.g. <returnCode>3</returnCode>;
            // ReturnCode and DeviceClass go through ToString, while Message and Duration are
            // inserted as they are.
            string message = string.Empty;
            message += CreateTag(XML_RETURNCODE, returnValues.ReturnCode.ToString());
            message += CreateTag(XML_MESSAGE, returnValues.Message);
            message += CreateTag(XML_DURATION, returnValues.Duration);
            message += CreateTag(XML_DEVICECLASS, returnValues.DeviceClass.ToString());

            string xmlString = StartTag(XML_ANYDATA) + message + EndTag(XML_ANYDATA);

            if (insertHeader)
            {
                xmlString = AddMainFrames(xmlString);
            }

            return xmlString;
        }

        /// <summary>
        /// Generates the XML Return Value 
        /// Parameter Set Response
        /// list
        /// 
        /// </summary>
        /// <param name="returnVariableList"></param>
        /// <param name="insertHeader"></param>
        /// <returns></returns>
        public static string GenerateXMLReturnValue(List<SiLAReturnValue> returnVariableList, bool insertHeader = true)
        {
            // Each item gets its own AnyData element with the same four children, so two items
            // give two sibling AnyData elements; an empty list yields an empty string, or just the
            // empty ResponseData frame when insertHeader is true.
            string xmlString = string.Empty;
            foreach (SiLAReturnValue returnValues in returnVariableList)
            {
                xmlString += StartTag(XML_ANYDATA);
                xmlString += CreateTag(XML_RETURNCODE, returnValues.ReturnCode.ToString());
                xmlString += CreateTag(XML_MESSAGE, returnValues.Message);
                xmlString += CreateTag(XML_DURATION, returnValues.Duration);
                xmlString += CreateTag(XML_DEVICECLASS, returnValues.DeviceClass.ToString());
                xmlString += EndTag(XML_ANYDATA);
            }

            string returnString = xmlString;

            if (insertHeader)
            {
                returnString = AddMainFrames(xmlString);
            }

            return returnString;
        }

        /// <summary>
        /// Generates the XML Return Value 
        /// Parameter Set Response
        /// list
        /// 
        /// </summary>
        /// <param name="returnVariableParameters"></param>
        /// <param name="insertHeader"></param>
        /// <returns></returns>
        public static string GenerateXMLReturnValue(List<List<Tuple<string, string, object>>> returnVariableParameters, bool insertHeader = true)
        {
            // Each inner list becomes one ParameterSet with one Parameter element per tuple, and
            // an empty inner list still gives <ParameterSet></ParameterSet>; with insertHeader
            // false, several sets are siblings with no common root.
            string xmlString = string.Empty;
            
            foreach (List<Tuple<string, string, object>> returnValues in returnVariableParameters)
            {
                // StartTag with a list already emits complete Parameter elements, closing tags
                // included, so only the ParameterSet end tag is added here.
                xmlString += StartTag(XML_PARAMETERSET) + StartTag(XML_PARAMETER, returnValues) + EndTag(XML_PARAMETERSET);
            }

            string returnString = xmlString;

            if (insertHeader)
            {
                returnString = AddMainFrames(xmlString);
            }

            return returnString;
        }

        /// <summary>
        /// Generates the XML Return Value 
        /// Parameter Set Response
        /// List
        /// </summary>
        /// <param name="returnVariableParameters"></param>
        /// <param name="insertHeader"></param>
        /// <returns></returns>
        public static string GenerateXMLReturnValue(List<Tuple<string, string, object>> returnVariableParameters, bool insertHeader = true)
        {
            // An empty list also takes the else branch, and StartTag then returns an empty string;
            // two tuples give a ParameterSet holding two Parameter elements.
            string xmlString = string.Empty;
            // A single parameter is returned without the enclosing ParameterSet
            if (returnVariableParameters.Count > 1)
            {
                xmlString = StartTag(XML_PARAMETERSET) + StartTag(XML_PARAMETER, returnVariableParameters) + EndTag(XML_PARAMETERSET);
            }
            else
            {
                xmlString = StartTag(XML_PARAMETER, returnVariableParameters);
            }

            string returnString = xmlString;

            if (insertHeader)
            {
                returnString = AddMainFrames(xmlString);
            }

            return returnString;
        }


        /// <summary>
        /// Example: CreateTag("message", "Done") returns &lt;message&gt;Done&lt;/message&gt;.
        /// </summary>
        private static string CreateTag(string tag, string value)
        {
            return string.Format("{0}{1}{2}", StartTag(tag), value, EndTag(tag));
        }

        /// <summary>
        /// Without attributes this returns a bare opening tag. With a list it returns one complete
        /// element per tuple: Item1 is both the parameterType attribute and the name of the inner
        /// element holding the value, and Item2 is the name attribute. For ("Float64", "Temp",
        /// 37.5) the output is &lt;Parameter parameterType="Float64"
        /// name="Temp"&gt;&lt;Float64&gt;37.5&lt;/Float64&gt;&lt;/Parameter&gt;.
        /// </summary>
        private static string StartTag(string tag, List<Tuple<string, string, object>> attributes = null)
        {
            if (attributes == null)
            {
                return string.Format("<{0}>", tag);
            }

            // if not null we add the attributes
            string xmlString = string.Empty;
            foreach (Tuple<string, string, object> parameter in attributes)
            {
                // SecurityElement.Escape replaces <, >, &, " and ' with entities, so the name A<B
                // is written as A&lt;B; Item1 is written as it stands.
                xmlString += string.Format("<{0} parameterType=\"{1}\" name=\"{2}\">", tag, parameter.Item1, SecurityElement.Escape(parameter.Item2));
                string value = string.Empty;

                // to handle strings, bools, numbers.
                if (parameter.Item3 == null)
                {
                    value = String.Empty;
                }
                else if (parameter.Item3 is bool)
                {
                    // bool.ToString gives "True" or "False", so it is lowered to "true" or
                    // "false".
                    value = parameter.Item3.ToString().ToLower();
                }
                else
                {
                    // Other values use ToString under the current culture, so a double's decimal
                    // separator follows the machine's culture settings.
                    value = parameter.Item3.ToString();
                }

                xmlString += $"{StartTag(parameter.Item1)}{SecurityElement.Escape(value)}{EndTag(parameter.Item1)}";
                xmlString += EndTag(XML_PARAMETER);
            }

            return xmlString;
        }

        private static string EndTag(string tag)
        {
            return string.Format("</{0}>", tag);
        }


        #endregion
        /// <summary>
        /// Generates the status event message
        /// </summary>
        public static string GenerateStatusEventMessage(State state, string deviceId, string message, string uri,
            string hints)
        {
            // uri and hints are assigned only when non-empty, which leaves the object's own
            // defaults otherwise; StateChangeTime is local time.
            SiLAStatusEvent ev = new SiLAStatusEvent();
            ev.DeviceState = state;

            if (!String.IsNullOrEmpty(uri))
            {
                ev.DeviceURI = uri;
            }

            ev.DeviceId = deviceId;
            ev.StatusMessage = message;
            ev.StateChangeTime = DateTime.Now;

            if (!String.IsNullOrEmpty(hints))
            {
                ev.FaultCorrectionHints = hints;
            }

            // StringWriter reports UTF-16 as its encoding, so the serialized text declares utf-16
            // instead of the utf-8 written by AddMainFrames.
            XmlSerializer serializer = new XmlSerializer(typeof(SiLAStatusEvent));

            string returnString = String.Empty;

            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, ev);
                returnString = writer.ToString();
            }

            return returnString;
        }

        public static string FormatXml(string xml)
        {
            try
            {
                // Parse drops whitespace between elements, and DisableFormatting writes everything
                // on one line without the XML declaration, so a string from AddMainFrames comes
                // back starting at <ResponseData>.
                var doc = XDocument.Parse(xml);
                // Fixing strange issue where the serialization sends an unnecessary 1 space char, achtung!
                return doc.ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception)
            {
                // Input that fails to parse, null included, is returned unchanged instead of
                // throwing.
                return xml;
            }

        }

    }
}
