/*
 * String constants naming the Thrift pipe endpoints. Each one except the UI business callback
 * entry is a complete name. That entry is a prefix ending in an underscore rather than a full
 * name.
 */
namespace Mi.Pc.Thrift;

internal static class ThriftEndpoints
{
    internal const string BusinessPipeName = "mi_pc_business_thrift";
    internal const string UiServicePipeName = "mi_pc_ui_service_thrift";
    internal const string IotBusinessPipeName = "mi_pc_iot_thrift";
    internal const string RemoteControlBusinessPipeName = "mi_pc_remotecontrol_thrift";
    internal const string BusinessEventPipeName = "mi_pc_business_event_thrift";
    internal const string UiBusinessCallbackPipePrefix = "mi_pc_ui_business_callback_thrift_";
    internal const string ClientCommandPipeName = "xpm2_client_command_thrift_v1";
}
