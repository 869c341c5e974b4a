/*
 * Holds a customization id that stays Guid.Empty until it is set.
 */
using System;

namespace Common.Client.Models
{
    public class BlobInfos
    {
        public Guid CustomizationId { get; set; } = Guid.Empty;
    }
}
