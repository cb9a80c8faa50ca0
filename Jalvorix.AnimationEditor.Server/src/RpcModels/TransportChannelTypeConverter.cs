using System;
using System.ComponentModel;
using System.Globalization;

namespace Jalvorix.AnimationEditor.Server.RpcModels;

/// <summary>
/// Maps the command-line words "stdio", "pipe" and "socket" to a TransportChannel value.
/// </summary>
public sealed class TransportChannelTypeConverter : TypeConverter
{
    // Overrides the CanConvertFrom method of TypeConverter.
    // The ITypeDescriptorContext interface provides the context for the
    // conversion. Typically, this interface is used at design time to 
    // provide information about the design-time container.
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        if (sourceType == typeof(string))
        {
            return true;
        }
        return base.CanConvertFrom(context, sourceType);
    }
    // Overrides the ConvertFrom method of TypeConverter.
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? value)
    {
        if (value is not string text)
        {
            return base.ConvertFrom(context, culture, value);
        }

        // Matching is exact and case-sensitive, so "Pipe" or " pipe" throws instead of falling
        // back to a default.
        return text switch
        {
            "stdio" => TransportChannel.StdIo,
            "pipe" => TransportChannel.NamedPipe,
            "socket" => TransportChannel.Socket,
            _ => throw new InvalidOperationException($"Unsupported transport channel `{text}`")
        };
    }
}
