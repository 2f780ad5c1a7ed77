/*
 * Builds the text for a version 1 QR code: newline-terminated key:value lines v, r, n, optional
 * hn, ip, optional s1, and s2, with both seeds as Base64 of their ISO-8859-1 bytes. The finished
 * text has every character XORed with 43, which the same XOR undoes.
 */
using Connect2.Foundation.Util;
using System;
using System.Linq;
using System.Text;

namespace Connect2.Models.QR.v1
{
    public class QRInfo
    {
        private readonly string random;
        private readonly string name;
        private readonly string hotspotName;
        private readonly string ipAddresses;
        private readonly string seed1;
        private readonly string seed2;
        /// <summary>
        /// random and name go through Conditions.CheckString, and ipAddresses and seed2 through
        /// CheckNotNull; hotspotName and seed1 may be null and then drop their lines.
        /// </summary>
        public QRInfo(string random, string name, string hotspotName, string ipAddresses, string seed1, string seed2)
        {
            Conditions.CheckString(random);
            Conditions.CheckString(name);
            Conditions.CheckNotNull(ipAddresses);
            Conditions.CheckNotNull(seed2);

            this.random = random;
            this.name = name;
            this.hotspotName = hotspotName;
            this.ipAddresses = ipAddresses;
            this.seed1 = seed1;
            this.seed2 = seed2;
        }

        public override string ToString()
        {
            var rawInfo = new StringBuilder();
            rawInfo.Append("v:1").Append('\n');
            rawInfo.Append($"r:{random}").Append('\n');
            rawInfo.Append($"n:{name}").Append('\n');
            if (hotspotName != null)
                rawInfo.Append($"hn:{hotspotName}").Append('\n');
            rawInfo.Append($"ip:{ipAddresses}").Append('\n');
            if (seed1 != null)
                rawInfo.Append($"s1:{Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(seed1))}").Append('\n');
            rawInfo.Append($"s2:{Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(seed2))}").Append('\n');

            // XOR with 43 turns each '\n' into '!' and 'v' into ']'; applying it again restores
            // the text.
            return new string(rawInfo.ToString().Select<char, char>(c => (char)(c ^ 43)).ToArray());
        }
    }
}
