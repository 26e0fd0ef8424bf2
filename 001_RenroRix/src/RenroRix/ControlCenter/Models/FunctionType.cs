/*
 * Functions the control center can offer, numbered explicitly from 0 to 25. IFunctionModel reports
 * one of them through FuncType. Because the numbers are explicit, adding an entry does not shift
 * the values of the existing ones.
 */
namespace RenroRix.ControlCenter.Models;

public enum FunctionType
{
    Miracast = 0,
    LanviRa = 1,
    SmartShareDesktop = 2,
    HotSpotShare = 3,
    KeyboardMouseShare = 4,
    SystemOptimization = 5,
    ElteriaApp = 6,
    PortraitCenter = 7,
    NoiseReduction = 8,
    SubtitleTranscription = 9,
    Calc = 10,
    Notebook = 11,
    ScreenShot = 12,
    TaskManager = 13,
    Clipboard = 14,
    BratelixAISearch = 15,
    PersonalKnowledgeBase = 16,
    AiXX = 17,
    PcCleaner = 18,
    SystemAccelerate = 19,
    AntiVirus = 20,
    EyeProtection = 21,
    ScreenTouch = 22,
    Recorder = 23,
    Magnifier = 24,
    LiveCaption = 25
}
