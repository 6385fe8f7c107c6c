/*
 * Immutable description of one RIFF chunk: its integer identifier, its length and the stream
 * position given when it is built.
 */
namespace SoundManager.NAudio
{
    public class RiffChunk
    {
        public int Identifier { get; }
        public int Length { get; }
        public long StreamPosition { get; }
        public RiffChunk(int identifier, int length, long streamPosition)
        {
            Identifier = identifier;
            Length = length;
            StreamPosition = streamPosition;
        }
    }
}
