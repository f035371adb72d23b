/*
 * Serializes as the SiLA Substate enum; only members marked [EnumMember] cross the wire, each
 * under its own name.
 */
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Brimerel.MIP.AI.AIServices
{
  [DataContract(Name = "Substate", Namespace = "http://sila-standard.org")]
  public enum SiLASubstate
  {
    [EnumMember] pauseRequested,
    [EnumMember] asynchPaused,
    [EnumMember] processing,
    [EnumMember] responseWaiting,
    [EnumMember] notSpecified,
  }
}
