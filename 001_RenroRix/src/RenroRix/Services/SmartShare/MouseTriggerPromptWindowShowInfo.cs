/*
 * Immutable record carrying an integer direction and a long X position, compared by value.
 */
namespace RenroRix.Services.SmartShare
{
    public sealed record MouseTriggerPromptWindowShowInfo(int Direction, long PositionX);
}
