namespace RenroRix.LanviRa.ViewModels;

// 恢复后的传输结果：错误码与对应的视觉状态。
internal readonly record struct LanviRaRestoredTransferPresentation(
    int? ErrorCode,
    LanviRaTransferVisualState VisualState);
