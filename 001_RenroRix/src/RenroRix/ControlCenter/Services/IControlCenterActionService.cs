/*
 * Launch actions for control-center tools. Each action returns a task whose bool result reports
 * whether the launch succeeded.
 */
namespace RenroRix.ControlCenter.Services;

public interface IControlCenterActionService
{
    Task<bool> OpenBratelixAISearchAsync();
    Task<bool> OpenElteriaAsync();
    Task<bool> OpenRecorderAsync();
    Task<bool> OpenSystemOptimizationAsync();
    Task<bool> OpenPcCleanerAsync();
    Task<bool> OpenSystemAccelerateAsync();
    Task<bool> OpenEyeProtectionAsync();
    Task<bool> OpenMeetingAssistantAsync();
}
