/*
 * Enable state of an IoT module: off, on, or an exception error, numbered explicitly.
 */
namespace RenroRix.Services;

public enum IotModuleEnableState
{
    Disabled = 0,
    Enabled = 1,
    ExceptionError = 2
}
