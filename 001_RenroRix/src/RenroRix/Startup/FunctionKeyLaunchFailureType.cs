/*
 * Function key launch failure kinds: reset as 0, resume default as 1.
 */
namespace RenroRix.Startup;

internal enum FunctionKeyLaunchFailureType
{
    ResetFunctionKey = 0,
    ResumeDefaultFunctionKey = 1
}
