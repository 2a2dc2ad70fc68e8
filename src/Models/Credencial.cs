/*
 * Stored credential row for a user and device, mapped through usuarios_credenciales.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Endpoints.Models
{
    [Serializable]
    public class Credencial
    {
        /// <summary>
        /// There is no [Key] attribute; EF Core's naming convention makes this byte array Id the
        /// primary key.
        /// </summary>
        public byte[] Id { get; set; }
        public byte[] PublicKey { get; set; }
        public int SignCount { get; set; }
        public string Transports { get; set; }
        public bool IsBackupEligible { get; set; }
        public bool IsBackedUp { get; set; }
        public byte[] AttestationObject { get; set; }
        public byte[] AttestationClientDataJson { get; set; }
        public string DevicePublicKeys { get; set; }
        public string UserId { get; set; }
        public string Descriptor { get; set; }
        public string DescriptorId { get; set; }
        /// <summary>
        /// Holds a Usuario.id; Login matches it together with DeviceGuid to set its registrado
        /// flag.
        /// </summary>
        public int UserHandle { get; set; }
        public string AttestationFormat { get; set; }
        public DateTime RegDate { get; set; }
        /// <summary>
        /// NotMapped keeps this value out of the database, so it exists only on the loaded object.
        /// </summary>
        [NotMapped]
        public string AaGuid { get; set; }
        public string DeviceGuid { get; set; }
    }
}
