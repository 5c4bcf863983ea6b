/*
 * Declares PromptMode, a two-value enum with implicitly numbered members.
 */
namespace BrilaVel;

public enum PromptMode
{
    /// <summary>
    /// Code is 0, so it is the default for an unset PromptMode.
    /// </summary>
    Code,
    General
}
