/*
 * Transition kinds numbered 1 to 11; default(TransitionType) is 0, which names no member.
 */
using System.CodeDom.Compiler;

namespace Brimerel.MIP.AI.AIServices
{
  public enum TransitionType
  {
    AnyCommand = 1,
    Lock = 2,
    Unlock = 3,
    Reset = 4,
    Initialize = 5,
    Continue = 6,
    Pause = 7,
    Error = 8,
    OK = 9,
    Abort = 10,
    ToErrorHandling = 11,
  }
}
