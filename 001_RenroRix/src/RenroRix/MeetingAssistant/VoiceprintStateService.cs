using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.Services.SmartShare;

namespace RenroRix.MeetingAssistant;

/// <summary>Whether a voiceprint sample is enrolled, as the business service answers get_enroll_train_data {data:{result}}.</summary>
internal sealed class VoiceprintStateService : IVoiceprintStateService
{
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(10);

    public async Task<VoiceprintSampleState> GetStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(RpcTimeout);
            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            var root = JsonNode.Parse(await rpc.InvokeJsonAsync("get_enroll_train_data", "{}", timeout.Token).ConfigureAwait(false)) as JsonObject;
            if (root?["code"]?.GetValue<int>() != 0 || root["data"]?["result"] is not JsonValue result)
            {
                return VoiceprintSampleState.Unavailable;
            }

            return result.GetValue<int>() == 1 ? VoiceprintSampleState.Available : VoiceprintSampleState.Missing;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            AppLog.Warn("Voiceprint state query failed: " + AppLog.MaskMessage(ex.Message));
            return VoiceprintSampleState.Unavailable;
        }
    }
}
