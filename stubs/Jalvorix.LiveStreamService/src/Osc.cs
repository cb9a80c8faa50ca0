// Part of the Jalvorix.LiveStreamService stand-in (outside library, not served): a minimal Open
// Sound Control 1.0 writer (messages with string, int and float arguments, gathered in one bundle)
// for the VMC and VRChat frame formats.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalvorix.LiveStreamService
{
    internal sealed class OscBundle
    {
        private readonly List<byte[]> _messages = new List<byte[]>();

        public void Add(string address, params object[] arguments)
        {
            using var message = new MemoryStream();
            WriteString(message, address);

            var tags = new StringBuilder(",");
            foreach (var argument in arguments)
            {
                tags.Append(argument switch
                {
                    string => 's',
                    int => 'i',
                    float => 'f',
                    _ => throw new ArgumentException($"OSC argument of type {argument?.GetType().Name ?? "null"} is not written"),
                });
            }
            WriteString(message, tags.ToString());

            Span<byte> number = stackalloc byte[4];
            foreach (var argument in arguments)
            {
                switch (argument)
                {
                    case string s:
                        WriteString(message, s);
                        break;
                    case int i:
                        BinaryPrimitives.WriteInt32BigEndian(number, i);
                        message.Write(number);
                        break;
                    case float f:
                        BinaryPrimitives.WriteSingleBigEndian(number, f);
                        message.Write(number);
                        break;
                }
            }

            _messages.Add(message.ToArray());
        }

        public int Count => _messages.Count;

        /// <summary>"#bundle", the time tag 1 (immediately), then each message with its size.</summary>
        public byte[] ToArray()
        {
            using var bundle = new MemoryStream();
            WriteString(bundle, "#bundle");
            Span<byte> word = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(word, 1UL);
            bundle.Write(word);
            foreach (var message in _messages)
            {
                BinaryPrimitives.WriteInt32BigEndian(word, message.Length);
                bundle.Write(word.Slice(0, 4));
                bundle.Write(message);
            }

            return bundle.ToArray();
        }

        /// <summary>ASCII, null-terminated, padded with nulls to a multiple of four bytes.</summary>
        private static void WriteString(Stream stream, string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
            var padding = 4 - bytes.Length % 4;
            for (var i = 0; i < padding; i++)
                stream.WriteByte(0);
        }
    }
}
