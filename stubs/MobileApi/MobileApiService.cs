// Stand-in for the mobile API server's token service, which is another program and not here: it
// issues the HS256-signed JSON web tokens that SecurityManager.LogonMobile hands back. The signing
// key is made once, when the stand-in is created, and kept by it.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using cyviRix.Framework.Interfaces;
using Microsoft.IdentityModel.Tokens;

namespace cyviRix.Server
{
    public class MobileApiService : IMobileApiService
    {
        private readonly SigningCredentials _signingCredentials;

        public MobileApiService()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            _signingCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256);
        }

        public string GetJsonWebToken(Guid userUid, string remoteSessionId, string workstation, string server, string database, bool isReplicationDb)
        {
            var claims = new[]
            {
                new Claim("userUid", userUid.ToString()),
                new Claim("remoteSessionId", remoteSessionId ?? ""),
                new Claim("workstation", workstation ?? ""),
                new Claim("server", server ?? ""),
                new Claim("database", database ?? ""),
                new Claim("isReplicationDb", isReplicationDb.ToString(), ClaimValueTypes.Boolean)
            };
            var handler = new JwtSecurityTokenHandler();
            return handler.WriteToken(new JwtSecurityToken(claims: claims, signingCredentials: _signingCredentials));
        }
    }
}
