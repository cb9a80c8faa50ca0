/*
 * Receives and decodes World values with the caller's serializer and transport, adding nothing to
 * the generic ProcessDataReceiver behavior.
 */
using Entities.Connection.DataTransport;
using Entities.Persistence.Serializer;

namespace Entities.Connection.Receivers
{
    public class EntityWorldReceiver : ProcessDataReceiver<Entities.Persistence.World>
    {
        public EntityWorldReceiver(IDataSerializer serializer, IDataTransport transport)
            : base(serializer, transport)
        {
        }
    }
}
