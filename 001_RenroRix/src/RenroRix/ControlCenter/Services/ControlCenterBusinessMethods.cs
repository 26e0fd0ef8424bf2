/*
 * Method name strings for control-center business calls. Eye protection, eye protection type,
 * screen touch and center portrait each have a get and set pair. Screen HDR has only a getter, and
 * basic PC info is fetched by a single call. The remaining entries open or jump to features, or
 * register for portrait changes. Callers pass these strings as method names, so an edited value no
 * longer matches the receiving side.
 */
using System.Collections.Concurrent;
using System.Windows;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.ControlCenter.Views;

namespace RenroRix.ControlCenter.Services;

internal static class ControlCenterBusinessMethods
{
    public const string OpenSystemOptimization = "register_open_system_optimization";
    public const string JumpSystemAccelerate = "jump_system_accelerate";
    public const string GetPcBasicInfo = "get_pc_basic_info";
    public const string GetEyeProtection = "get_eye_protection";
    public const string SetEyeProtection = "set_eye_protection";
    public const string GetEyeProtectionType = "get_eye_protection_type";
    public const string SetEyeProtectionType = "set_eye_protection_type";
    public const string GetScreenHdr = "get_screen_hdr";
    public const string GetScreenTouch = "get_screen_touch";
    public const string SetScreenTouch = "set_screen_touch";
    public const string GetCenterPortrait = "get_center_portrait";
    public const string SetCenterPortrait = "set_center_portrait";
    public const string RegisterCenterPortraitChange = "register_center_portrait_change";
}
