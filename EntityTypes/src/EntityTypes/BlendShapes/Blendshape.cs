using System;
using MessagePack;

namespace EntityTypes.BlendShapes
{
    /// <summary>
    /// A blend shape deformer of a mesh: a named set of channels, placed one after the other.
    /// </summary>
    [MessagePackObject]
    public class Blendshape
    {
        [Key("name")]
        public string name;

        [Key("channels")]
        public BlendshapeChannel[] channels;

        [Key("numberOfChannels")]
        public int numberOfChannels;

        [SerializationConstructor]
        public Blendshape()
        {
        }

        /// <summary>
        /// Makes room for the given number of channels; numberOfChannels counts those placed.
        /// </summary>
        public Blendshape(string name, int capacity)
        {
            this.name = name;
            channels = new BlendshapeChannel[capacity];
        }

        /// <summary>
        /// Puts the channel in the next free slot, enlarging the array when it is full.
        /// </summary>
        public void PlaceChannel(BlendshapeChannel channel)
        {
            channels ??= Array.Empty<BlendshapeChannel>();
            if (numberOfChannels >= channels.Length)
                Array.Resize(ref channels, numberOfChannels + 1);
            channels[numberOfChannels++] = channel;
        }

        /// <summary>
        /// Keeps the first count slots; placed channels past them are dropped.
        /// </summary>
        public void ResizeChannels(int count)
        {
            Array.Resize(ref channels, count);
            numberOfChannels = Math.Min(numberOfChannels, count);
        }

        public BlendshapeChannel GetChannel(int index) => channels[index];

        public string GetChannelName(int index) => channels[index].name;

        public float GetChannelDeformValue(int index) => channels[index].deformValue;

        public void SetChannelDeformValue(int index, float value)
        {
            channels[index].deformValue = value;
        }

        /// <summary>
        /// Returns null when no placed channel has that name.
        /// </summary>
        public BlendshapeChannel FindChannelByName(string channelName)
        {
            for (int i = 0; i < numberOfChannels; i++)
            {
                if (channels[i]?.name == channelName)
                    return channels[i];
            }
            return null;
        }

        public bool TryFindChannelByName(string channelName, out BlendshapeChannel channel)
        {
            channel = FindChannelByName(channelName);
            return channel != null;
        }

        /// <summary>
        /// Sets every channel back to its default weight.
        /// </summary>
        public void ResetChannelsWeights()
        {
            for (int i = 0; i < numberOfChannels; i++)
            {
                if (channels[i] != null)
                    channels[i].deformValue = channels[i].defaultDeformValue;
            }
        }
    }
}
