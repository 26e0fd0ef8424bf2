using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport;

namespace Mi.Pc.Thrift;

// Hand-written Thrift wire code for the JSON services (no IDL is in the repo): every call carries
// string fields and answers with an optional string in field 0.
internal static class ThriftJsonCall
{
    internal static async Task WriteCallAsync(TProtocol output, string name, TMessageType type, int seqId,
        string[] fieldNames, string?[] values, CancellationToken cancellationToken)
    {
        await output.WriteMessageBeginAsync(new TMessage(name, type, seqId), cancellationToken);
        await WriteStringStructAsync(output, name + "_args", fieldNames, values, 1, cancellationToken);
        await output.WriteMessageEndAsync(cancellationToken);
        await output.Transport.FlushAsync(cancellationToken);
    }

    internal static async Task WriteReplyAsync(TProtocol output, string name, int seqId, string? success,
        CancellationToken cancellationToken)
    {
        await output.WriteMessageBeginAsync(new TMessage(name, TMessageType.Reply, seqId), cancellationToken);
        await WriteStringStructAsync(output, name + "_result", ["success"], [success], 0, cancellationToken);
        await output.WriteMessageEndAsync(cancellationToken);
        await output.Transport.FlushAsync(cancellationToken);
    }

    internal static async Task WriteExceptionAsync(TProtocol output, string name, int seqId,
        TApplicationException exception, CancellationToken cancellationToken)
    {
        await output.WriteMessageBeginAsync(new TMessage(name, TMessageType.Exception, seqId), cancellationToken);
        await exception.WriteAsync(output, cancellationToken);
        await output.WriteMessageEndAsync(cancellationToken);
        await output.Transport.FlushAsync(cancellationToken);
    }

    // Serves one call of the method `name`: reads its string arguments, runs the handler and writes its reply.
    internal static async Task<bool> ProcessAsync(TProtocol input, TProtocol output, string name, int argumentCount,
        Func<string?[], Task<string?>> handler, CancellationToken cancellationToken)
    {
        try
        {
            var message = await input.ReadMessageBeginAsync(cancellationToken);
            if (message.Name != name)
            {
                await TProtocolUtil.SkipAsync(input, TType.Struct, cancellationToken);
                await input.ReadMessageEndAsync(cancellationToken);
                await WriteExceptionAsync(output, message.Name, message.SeqID,
                    new TApplicationException(TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '" + message.Name + "'"),
                    cancellationToken);
                return true;
            }

            var args = await ReadStringStructAsync(input, argumentCount, 1, cancellationToken);
            await input.ReadMessageEndAsync(cancellationToken);
            string? result;
            try
            {
                result = await handler(args);
            }
            catch (Exception ex) when (ex is not TTransportException)
            {
                await WriteExceptionAsync(output, message.Name, message.SeqID,
                    new TApplicationException(TApplicationException.ExceptionType.InternalError, ex.Message), cancellationToken);
                return true;
            }

            await WriteReplyAsync(output, message.Name, message.SeqID, result, cancellationToken);
            return true;
        }
        catch (TTransportException)
        {
            return false;
        }
    }

    // Reads a struct of string fields numbered from firstId; other fields are skipped.
    internal static async Task<string?[]> ReadStringStructAsync(TProtocol input, int count, int firstId,
        CancellationToken cancellationToken)
    {
        var values = new string?[count];
        await input.ReadStructBeginAsync(cancellationToken);
        while (true)
        {
            var field = await input.ReadFieldBeginAsync(cancellationToken);
            if (field.Type == TType.Stop)
            {
                break;
            }

            var index = field.ID - firstId;
            if (field.Type == TType.String && index >= 0 && index < count)
            {
                values[index] = await input.ReadStringAsync(cancellationToken);
            }
            else
            {
                await TProtocolUtil.SkipAsync(input, field.Type, cancellationToken);
            }

            await input.ReadFieldEndAsync(cancellationToken);
        }

        await input.ReadStructEndAsync(cancellationToken);
        return values;
    }

    // Reads the reply of a call; throws the TApplicationException that the server sent.
    internal static async Task<string?> ReadReplyAsync(TProtocol input, CancellationToken cancellationToken)
    {
        var message = await input.ReadMessageBeginAsync(cancellationToken);
        if (message.Type == TMessageType.Exception)
        {
            var exception = await TApplicationException.ReadAsync(input, cancellationToken);
            await input.ReadMessageEndAsync(cancellationToken);
            throw exception;
        }

        var values = await ReadStringStructAsync(input, 1, 0, cancellationToken);
        await input.ReadMessageEndAsync(cancellationToken);
        return values[0];
    }

    private static async Task WriteStringStructAsync(TProtocol output, string structName, string[] fieldNames,
        string?[] values, int firstId, CancellationToken cancellationToken)
    {
        await output.WriteStructBeginAsync(new TStruct(structName), cancellationToken);
        for (var i = 0; i < fieldNames.Length; i++)
        {
            if (values[i] is null)
            {
                continue;
            }

            await output.WriteFieldBeginAsync(new TField(fieldNames[i], TType.String, (short)(firstId + i)), cancellationToken);
            await output.WriteStringAsync(values[i]!, cancellationToken);
            await output.WriteFieldEndAsync(cancellationToken);
        }

        await output.WriteFieldStopAsync(cancellationToken);
        await output.WriteStructEndAsync(cancellationToken);
    }
}
