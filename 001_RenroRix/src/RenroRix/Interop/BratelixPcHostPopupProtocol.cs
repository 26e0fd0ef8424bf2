/*
 * Converts Protobuf Command messages to and from pipe frames and maps PopupWindowRequest messages
 * to local popup records. Serialize puts an 8-byte version-1 header before a body whose first byte
 * is the command type. TryParse reads such a body back. The Create methods build
 * PopupActionRequest commands that repeat a popup's plugin name, id and context along with an
 * action string.
 */
using System.Buffers.Binary;
using Google.Protobuf;
using System.IO;
using Bratelix.Pc.Host;

namespace RenroRix.Interop;

internal static class BratelixPcHostPopupProtocol
{
    internal const string PipeName = "EEE5A3CD-797C-4795-9794-667AA868AC07";
    internal const int PcHostCommandType = 1;
    internal const byte IpcNormalMessageType = 0;
    internal const byte IpcControlMessageType = 1;
    internal const byte IpcVersion1 = 1;
    internal const int IpcVersion1FixedHeaderSize = 8;
    internal const int MaxIpcGroupIdLength = 4096;
    internal const int MaxIpcBodyLength = 131072;

    /// <summary>
    /// Header layout: byte 0 is the message type, byte 1 the version, bytes 2–3 are zero and bytes
    /// 4–7 hold the body length as a little-endian uint; the body starts at offset 8.
    /// </summary>
    internal static byte[] Serialize(Command command)
    {
        ArgumentNullException.ThrowIfNull(command);

        var payload = command.ToByteArray();
        // The body is the command-type byte plus the payload, so a 100-byte payload gives a
        // 101-byte body and a 109-byte frame; checked arithmetic throws rather than wrapping.
        var bodyLength = checked(payload.Length + 1);
        if (bodyLength > MaxIpcBodyLength)
        {
            throw new InvalidDataException($"BratelixPcHost IPC body is too large: {bodyLength}");
        }

        var frame = new byte[IpcVersion1FixedHeaderSize + bodyLength];
        frame[0] = IpcNormalMessageType;
        frame[1] = IpcVersion1;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2, 2), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4, 4), checked((uint)bodyLength));
        frame[IpcVersion1FixedHeaderSize] = PcHostCommandType;
        payload.CopyTo(frame, IpcVersion1FixedHeaderSize + 1);
        return frame;
    }

    /// <summary>
    /// Takes only the body, not the 8-byte header, since byte 0 is compared with the command type.
    /// It returns false with a null command for input shorter than two bytes, another type byte, or
    /// bytes Protobuf cannot parse.
    /// </summary>
    internal static bool TryParse(ReadOnlySpan<byte> frame, out Command? command)
    {
        command = null;
        if (frame.Length < 2)
        {
            return false;
        }

        if (frame[0] != PcHostCommandType)
        {
            return false;
        }

        try
        {
            command = Command.Parser.ParseFrom(frame[1..].ToArray());
            return true;
        }
        catch (InvalidProtocolBufferException)
        {
            return false;
        }
    }

    internal static BratelixPcHostPopupRequest ToPopupRequest(PopupWindowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var buttons = request.Buttons
            .Select(button => new BratelixPcHostPopupButton(button.Text, button.Action, button.Style))
            .ToArray();

        BratelixPcHostPopupCheckBox? checkBox = null;
        // A missing checkbox or one with null or empty text gives a null CheckBox.
        if (request.CheckBox?.Text is { Length: > 0 })
        {
            checkBox = new BratelixPcHostPopupCheckBox(request.CheckBox.Text, request.CheckBox.Action, request.CheckBox.Style);
        }

        // Icon values outside the enum fall back to Information.
        return new BratelixPcHostPopupRequest(
            request.PluginName,
            request.Id,
            request.Title,
            request.Content,
            request.Context,
            Enum.IsDefined(typeof(BratelixPcHostPopupIconType), request.IconType)
                ? (BratelixPcHostPopupIconType)request.IconType
                : BratelixPcHostPopupIconType.Information,
            buttons,
            checkBox);
    }

    internal static Command CreatePopupAction(BratelixPcHostPopupRequest popup, string action)
    {
        ArgumentNullException.ThrowIfNull(popup);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        return new Command
        {
            PopupActionRequest = new PopupActionRequest
            {
                PluginName = popup.PluginName,
                Id = popup.Id,
                Action = action,
                Context = popup.Context,
            },
        };
    }

    internal static Command CreatePopupClose(BratelixPcHostPopupRequest popup)
    {
        ArgumentNullException.ThrowIfNull(popup);

        return new Command
        {
            PopupActionRequest = new PopupActionRequest
            {
                PluginName = popup.PluginName,
                Id = popup.Id,
                Action = "close",
                Context = popup.Context,
            },
        };
    }

    internal static string CreateCheckBoxAction(BratelixPcHostPopupCheckBox checkBox, bool isChecked)
    {
        ArgumentNullException.ThrowIfNull(checkBox);
        // For example, action "remember" and a ticked box give "remember:yes".
        return $"{checkBox.Action}:{(isChecked ? "yes" : "no")}";
    }
}
