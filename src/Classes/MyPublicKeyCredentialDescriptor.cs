/*
 * Converts a stored form with a numeric Type and a base64 Id into a Fido2NetLib credential
 * descriptor that always lists the internal authenticator transport.
 */
using Fido2NetLib.Objects;
using Microsoft.IdentityModel.Tokens;
using System;

namespace Endpoints.Classes
{
    public class MyPublicKeyCredentialDescriptor
    {
        public int Type { get; set; }
        public string Id { get; set; }

        public PublicKeyCredentialDescriptor ConvertToPublicKeyCredentialDescriptor()
        {
            return new PublicKeyCredentialDescriptor((PublicKeyCredentialType)Type, Convert.FromBase64String(Id),
                new[] { AuthenticatorTransport.Internal });
        }
    }
}
