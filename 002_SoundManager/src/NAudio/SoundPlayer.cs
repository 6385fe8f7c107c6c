namespace SoundManager.NAudio
{
    using global::NAudio.Wave.SampleProviders;
    using global::NAudio.Wave;
    public class SoundPlayer : SoundProcessingChainBase
    {
        private MiniaudioPlayer? player;
        private bool isPlaying = false;
        private string? currentFilePath = null;
        private int playRequest = 0;

        public bool IsPlaying { get { return isPlaying; } }

        /// <summary>
        /// Toggling mono changes the chain's output format, so a playing player is rebuilt rather
        /// than only switching the downmix; a paused one gets the new chain when it resumes.
        /// </summary>
        public override bool IsMono{
            get {return isMono;}
            set{
                multichannelToMonoProvider?.SetEnable(value);
                if (isMono != value){
                    isMono = value;
                    // 重建声音出声设备
                    if (player != null && isPlaying){
                        ReBuildPortAudioPlayer();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the position before rebuilding, because BuildProcessingChain opens a new reader,
        /// then seeks that reader back to it. The old reader and SoundTouch state are released.
        /// </summary>
        private void ReBuildPortAudioPlayer(){
            double time = GetTime();
            player?.Stop();
            base.Stop();
            
            var sampleProvider = BuildProcessingChain(currentFilePath!);
            player = new ();
            SetTime(time);
            StartTrimAt(time);
            player.Play(sampleProvider!, time);
        }

        /// <summary>
        /// The reader already stands at the start time inside the trimmed range, so the trim skips
        /// nothing more and takes only what is left of the range.
        /// </summary>
        private void StartTrimAt(double seconds){
            offsetSampleProvider!.SkipOver = TimeSpan.Zero;
            offsetSampleProvider.Take -= TimeSpan.FromSeconds(Math.Max(0, seconds - skipTime));
        }

        /// <summary>
        /// The returned task ends once the player has started, and carries any exception thrown
        /// while the file is opened or the chain is built.
        /// </summary>
        public Task Play(
            string filePath,
            float skipSeconds = 0f,
            float takeSeconds = -1f,
            double startSeconds = 0.0)
        {
            currentFilePath = filePath;
            return DoPlay(filePath, skipSeconds, takeSeconds, startSeconds);
        }

        private async Task DoPlay(
            string filePath,
            float skipSeconds = 0f,
            float takeSeconds = -1f,
            double startSeconds = 0.0)
        {
            // Releases the previous player and reader before the new file is opened. A newer Play
            // that comes in during the wait takes over, and this one starts nothing.
            int request = ++playRequest;
            Stop();
            await Task.Delay(10);
            if (request != playRequest){
                return;
            }
            waveStream = CreateReader(filePath);
            if (waveStream == null){
                return;
            }
            SkipTime = skipSeconds;
            // -1 means play to the end of the file.
            TakeTime = takeSeconds == -1f ? waveStream!.TotalTime.TotalSeconds : TimeSpan.FromSeconds(takeSeconds).TotalSeconds;

            double endTime = SkipTime + TakeTime;
            // The start position is held inside the trimmed range from SkipTime to SkipTime +
            // TakeTime.
            if (startSeconds < skipSeconds){
                startSeconds = skipSeconds;
            }
            else if (startSeconds > endTime){
                startSeconds = endTime;
            }

            // The chain opens a reader of its own; this one only gave the length.
            waveStream.Dispose();
            var sampleProvider = BuildProcessingChain(filePath);
            player = new ();
            SetTime(startSeconds);
            StartTrimAt(startSeconds);
            player.Play(sampleProvider!, startSeconds);
            isPlaying = true;
        }
        
        public void Pause()
        {
            if (player != null && isPlaying)
            {
                player.Stop();
                isPlaying = false;
            }
        }

        public void Resume()
        {
            if (player != null && !isPlaying){
                // Pause stops the player, so resuming builds a fresh one at the saved position.
                ReBuildPortAudioPlayer();
                isPlaying = true;
            }
        }

        public override void Stop()
        {
            player?.Stop();
            player = null;
            isPlaying = false;
            base.Stop();
        }


        public void SetTime(double seconds)
        {
            double endTime = skipTime + takeTime;
            endTime = takeTime == -1.0 ? double.MaxValue : endTime;
            // Seeks earlier than SkipTime are moved up to it.
            if (seconds < skipTime){
                seconds = skipTime;
            }
            else if (seconds > endTime){
                seconds = endTime;
            }
            // Requires an open reader, so call this only after a file has been loaded.
            waveStream!.CurrentTime = TimeSpan.FromSeconds(seconds);
        }

        public double GetTime()
        {
            if (waveStream == null){
                return 0;
            }
            return waveStream.CurrentTime.TotalSeconds;
        }
    }
}
