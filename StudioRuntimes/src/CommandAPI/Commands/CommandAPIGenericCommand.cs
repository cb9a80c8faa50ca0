using System;
using System.Threading.Tasks;
using Entities.Animator;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    /// <summary>
    /// Represents Generic object which will executed when recieves a JSON settings object
    /// </summary>
    public abstract class CommandAPIGenericCommand : IDisposable
    {
        public abstract Task<ResponseMessage> ExecuteCommand(string message);
        protected World testWorld { get; private protected set; }
        protected WorldAnimatorController TestAnimatorController { get; private protected set; }

        /// <summary>
        /// Converts from string to Member of generic type T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input">out default Member</param>
        /// <param name="message">member fields as json string</param>
        /// <returns> returns Success if one to one union is done else returns helping response code </returns>
        protected static CommandApiResponseCodes ConvertMessageToInput<T>(out T input, string message) where T : class, new()
        {
            // An empty or whitespace message is reported as InputNotFound rather than as a
            // failure, and callers still get a default-constructed input whose fields they can
            // read.
            if (string.IsNullOrWhiteSpace(message))
            {
                input = new T();
                return CommandApiResponseCodes.InputNotFound;
            }
            // Any exception from deserializing is caught, so malformed JSON yields
            // ConvertingToJsonFailed plus a fresh T instead of propagating.
            try
            {
                input = new JsonDataSerializer().FromJsonString<T>(message);
            } catch (Exception)
            {
                input = new T();
                return CommandApiResponseCodes.ConvertingToJsonFailed;
            }
            return CommandApiResponseCodes.Success;
        }

        /// <summary>
        /// No-op by default; derived commands override it only if they hold resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

}
