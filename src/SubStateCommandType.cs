/*
 * Three kinds of substate command; Other is 0, the default value.
 */
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace Brimerel.MIP.AI.AIServices
{
  public enum SubStateCommandType
  {
    Other,
    Pause,
    Delay,
  }
}
