/*
 * Pairs a user with a random five-digit code and a random token, and carries that bundle as Base64
 * text of its UTF-8 JSON. Create fills all three values. Serilize turns an instance into that
 * text, and GetFromBase64String turns the text back into an instance.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class TwoFactorAuthenticationInfo
    {
        private User userInfo;
        private string twoFactorCode;
        private string twoFactorToken;


        public User UserInfo
        {
            get { return this.userInfo; }
            set { this.userInfo = value; }
        }

        public string TwoFactorCode
        {
            get { return this.twoFactorCode; }
            set { this.twoFactorCode = value; }
        }

        public string TwoFactorToken
        {
            get { return this.twoFactorToken; }
            set { this.twoFactorToken = value; }
        }


        /// <summary>
        /// The token is a new Guid in n format: 32 hex digits without hyphens.
        /// </summary>
        public static TwoFactorAuthenticationInfo Create(User userInfo)
        {
            return new TwoFactorAuthenticationInfo
            {
                UserInfo = userInfo,
                TwoFactorCode = GenerateRandomAccessCode(),
                TwoFactorToken = Guid.NewGuid().ToString("n")
            };
        }

        public static TwoFactorAuthenticationInfo GetFromBase64String(string base64EncodedData)
        {
            // Input that is not valid Base64 throws FormatException; JSON.NET fills the result
            // through the public property setters.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);

            var jsonObject = Encoding.UTF8.GetString(base64EncodedBytes);

            return JsonConvert.DeserializeObject<TwoFactorAuthenticationInfo>(jsonObject);
        }

        public string Serilize()
        {
            // All three public properties are written, including the whole User object.
            var twoFactorAuthenticationInfoJson = JsonConvert.SerializeObject(this);

            var bytes = Encoding.UTF8.GetBytes(twoFactorAuthenticationInfoJson);

            return Convert.ToBase64String(bytes);
        }

        public void SetTwoFactorCode(string twoFactorCode)
        {
            this.twoFactorCode = twoFactorCode;
        }

        public static string GenerateRandomAccessCode()
        {
            using (var random = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                random.GetBytes(bytes);
                // The modulus is 88888, so offset runs 0 to 88887 and the code 11111 to 99998,
                // always five digits; a raw value of 100000 gives offset 11112 and code 22223.
                var offset = BitConverter.ToUInt32(bytes, 0) % (99999 - 11111);
                return (11111 + offset).ToString();
            }
        }
    }
}
