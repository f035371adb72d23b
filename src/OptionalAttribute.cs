/*
 * Marker attribute with no members, allowed only on parameters.
 */
using System;

namespace Brimerel.MIP.AI.AIServices
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class OptionalAttribute : Attribute
    {
    }
}
