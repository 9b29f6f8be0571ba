// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the server side of SASL DIGEST-MD5 (RFC 2831, qop "auth").

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// SASL DIGEST-MD5 with quality of protection "auth": the server sends realm and nonce, the client answers
    /// with a digest of its password, and the server proves it knows the password too (rspauth).
    /// </summary>
    public class AUTH_SASL_ServerMechanism_DigestMd5 : AUTH_SASL_ServerMechanism
    {
        private string nonce;
        private bool responseChecked;

        /// <summary>
        /// Initializes the mechanism.
        /// </summary>
        /// <param name="requireSSL">Whether the mechanism may only be offered on a secured connection.</param>
        public AUTH_SASL_ServerMechanism_DigestMd5(bool requireSSL)
            : base(requireSSL)
        {
        }

        /// <summary>
        /// Raised to get the stored password of the user.
        /// </summary>
        public event EventHandler<AUTH_e_UserInfo> GetUserInfo;

        /// <inheritdoc />
        public override string Name => "DIGEST-MD5";

        /// <summary>
        /// Gets or sets the realm offered to the client.
        /// </summary>
        public string Realm { get; set; }

        /// <inheritdoc />
        internal override void Reset()
        {
            base.Reset();
            this.nonce = null;
            this.responseChecked = false;
        }

        /// <inheritdoc />
        internal override byte[] Continue(byte[] clientResponse)
        {
            if (this.nonce == null)
            {
                byte[] random = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(random);
                }

                this.nonce = Convert.ToBase64String(random);
                return Encoding.UTF8.GetBytes("realm=\"" + this.Realm + "\",nonce=\"" + this.nonce + "\",qop=\"auth\",charset=utf-8,algorithm=md5-sess");
            }

            if (this.responseChecked)
            {
                // The client's empty answer to rspauth ends the exchange.
                this.Complete(true);
                return null;
            }

            Dictionary<string, string> fields = ParseFields(Encoding.UTF8.GetString(clientResponse ?? new byte[0]));
            fields.TryGetValue("username", out string user);
            fields.TryGetValue("realm", out string realm);
            fields.TryGetValue("cnonce", out string cnonce);
            fields.TryGetValue("nc", out string nc);
            fields.TryGetValue("digest-uri", out string digestUri);
            fields.TryGetValue("response", out string response);
            fields.TryGetValue("authzid", out string authzid);
            if (!fields.TryGetValue("qop", out string qop))
            {
                qop = "auth";
            }

            if (user == null || cnonce == null || nc == null || digestUri == null || response == null || qop != "auth"
                || !fields.TryGetValue("nonce", out string clientNonce) || clientNonce != this.nonce
                || (authzid != null && authzid != user))
            {
                this.Complete(false);
                return null;
            }

            this.UserName = user;
            var e = new AUTH_e_UserInfo(user);
            this.GetUserInfo?.Invoke(this, e);
            if (!e.UserExists || e.Password == null)
            {
                this.Complete(false);
                return null;
            }

            // A1 = H(user:realm:password) ":" nonce ":" cnonce [":" authzid]
            byte[] userHash = AUTH_Utils.Md5(Encoding.UTF8.GetBytes(user + ":" + (realm ?? string.Empty) + ":" + e.Password));
            byte[] tail = Encoding.UTF8.GetBytes(":" + this.nonce + ":" + cnonce + (authzid != null ? ":" + authzid : string.Empty));
            byte[] a1 = new byte[userHash.Length + tail.Length];
            Buffer.BlockCopy(userHash, 0, a1, 0, userHash.Length);
            Buffer.BlockCopy(tail, 0, a1, userHash.Length, tail.Length);
            string ha1 = AUTH_Utils.ToHex(AUTH_Utils.Md5(a1));
            string middle = ":" + this.nonce + ":" + nc + ":" + cnonce + ":" + qop + ":";

            string expected = AUTH_Utils.Md5Hex(ha1 + middle + AUTH_Utils.Md5Hex("AUTHENTICATE:" + digestUri));
            if (!string.Equals(expected, response, StringComparison.OrdinalIgnoreCase))
            {
                this.Complete(false);
                return null;
            }

            this.responseChecked = true;
            return Encoding.ASCII.GetBytes("rspauth=" + AUTH_Utils.Md5Hex(ha1 + middle + AUTH_Utils.Md5Hex(":" + digestUri)));
        }

        /// <summary>
        /// Splits a digest-response into its name=value pairs; values may be quoted.
        /// </summary>
        private static Dictionary<string, string> ParseFields(string text)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && (text[i] == ',' || char.IsWhiteSpace(text[i])))
                {
                    i++;
                }

                int eq = text.IndexOf('=', i);
                if (eq < 0)
                {
                    break;
                }

                string name = text.Substring(i, eq - i).Trim();
                var value = new StringBuilder();
                i = eq + 1;
                if (i < text.Length && text[i] == '"')
                {
                    for (i++; i < text.Length && text[i] != '"'; i++)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length)
                        {
                            i++;
                        }

                        value.Append(text[i]);
                    }

                    i++;
                }
                else
                {
                    for (; i < text.Length && text[i] != ','; i++)
                    {
                        value.Append(text[i]);
                    }
                }

                fields[name] = value.ToString().Trim();
            }

            return fields;
        }
    }
}
