/*
 * Combines generic-parameter, parameter and return-value targets into one AttributeTargets flag
 * value.
 */
using System;

namespace Brimerel.MIP.AI.AIServices
{
    public static class Targets
    {
        public const AttributeTargets ParamReturnTargets = AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.ReturnValue;
    }
}
