// Stand-in for SQL Server: the NTLM messages of integrated sign-in, plain or inside SPNEGO. The
// stand-in answers with a challenge and takes the domain and user of the AUTHENTICATE message as
// the login; it does not check the response.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    static class Ntlm
    {
        static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");
        static readonly byte[] NtlmOid = { 0x06, 0x0A, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };

        /// <summary>The NTLM message of a token, taken out of its SPNEGO wrapping if it has one.</summary>
        public static byte[] FromSpnego(byte[] token, out bool spnego)
        {
            int at = IndexOf(token, Signature);
            spnego = at > 0;
            if (at <= 0)
                return token;
            // The message is the content of the OCTET STRING that holds it.
            for (int header = at - 2; header >= Math.Max(0, at - 4); header--)
            {
                if (token[header] != 0x04)
                    continue;
                int lengthBytes = at - header - 1;
                int length = lengthBytes == 1 ? token[header + 1] : 0;
                for (int i = 1; lengthBytes > 1 && i < lengthBytes; i++)
                    length = (length << 8) | token[header + 1 + i];
                if (lengthBytes == 1 || token[header + 1] == 0x80 + lengthBytes - 1)
                    return token.Skip(at).Take(length).ToArray();
            }
            return token.Skip(at).ToArray();
        }

        static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
                if (data.Skip(i).Take(part.Length).SequenceEqual(part))
                    return i;
            return -1;
        }

        static byte[] Der(byte tag, byte[] content)
        {
            var result = new List<byte> { tag };
            if (content.Length < 0x80)
                result.Add((byte)content.Length);
            else if (content.Length < 0x100)
                result.AddRange(new byte[] { 0x81, (byte)content.Length });
            else
                result.AddRange(new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length });
            result.AddRange(content);
            return result.ToArray();
        }

        /// <summary>A SPNEGO NegTokenResp: accept-incomplete with the NTLM token, or accept-completed without one.</summary>
        public static byte[] ToSpnego(byte[] ntlm, bool spnego)
        {
            if (!spnego)
                return ntlm;
            var fields = new List<byte>(Der(0xA0, new byte[] { 0x0A, 0x01, (byte)(ntlm == null ? 0 : 1) }));
            if (ntlm != null)
            {
                fields.AddRange(Der(0xA1, NtlmOid));
                fields.AddRange(Der(0xA2, Der(0x04, ntlm)));
            }
            return Der(0xA1, Der(0x30, fields.ToArray()));
        }

        /// <summary>The CHALLENGE to a NEGOTIATE: the client's flags granted, a random challenge and this server's names.</summary>
        public static byte[] Challenge(byte[] negotiate)
        {
            uint flags = BitConverter.ToUInt32(negotiate, 12) | 0x00800000u | 0x00020000u;
            if ((flags & 0x1) != 0)
                flags &= ~0x2u;
            string name = Environment.MachineName.ToUpperInvariant();
            byte[] target = Encoding.Unicode.GetBytes(name);
            var info = new List<byte>();
            foreach (ushort id in new ushort[] { 2, 1, 4, 3 })
            {
                info.AddRange(BitConverter.GetBytes(id));
                info.AddRange(BitConverter.GetBytes((ushort)target.Length));
                info.AddRange(target);
            }
            info.AddRange(new byte[4]);
            var challenge = new byte[8];
            new Random().NextBytes(challenge);
            var message = new List<byte>(Signature);
            message.AddRange(BitConverter.GetBytes(2));
            message.AddRange(Buffer(target.Length, 56));
            message.AddRange(BitConverter.GetBytes(flags));
            message.AddRange(challenge);
            message.AddRange(new byte[8]);
            message.AddRange(Buffer(info.Count, 56 + target.Length));
            message.AddRange(new byte[] { 10, 0, 0x63, 0x45, 0, 0, 0, 15 });
            message.AddRange(target);
            message.AddRange(info);
            return message.ToArray();
        }

        static byte[] Buffer(int length, int offset)
        {
            return BitConverter.GetBytes((ushort)length).Concat(BitConverter.GetBytes((ushort)length)).Concat(BitConverter.GetBytes(offset)).ToArray();
        }

        /// <summary>DOMAIN\user of an AUTHENTICATE message (just user without a domain).</summary>
        public static string UserOf(byte[] authenticate)
        {
            bool unicode = (BitConverter.ToUInt32(authenticate, 60) & 0x1) != 0;
            Func<int, string> field = at =>
            {
                int length = BitConverter.ToUInt16(authenticate, at), offset = BitConverter.ToInt32(authenticate, at + 4);
                return (unicode ? Encoding.Unicode : Encoding.ASCII).GetString(authenticate, offset, length);
            };
            string domain = field(28), user = field(36);
            return domain.Length == 0 ? user : domain + "\\" + user;
        }
    }
}
