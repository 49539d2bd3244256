// Stand-in for SpeechLib, the Windows speech API's COM interop, which can't be had off Windows.
// It holds only the members that Captcha calls, and hands the speech to espeak-ng (Debian's
// package). On Windows the real interop takes its place.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;


namespace SpeechLib
{
    public enum SpeechVoiceSpeakFlags
    {
        SVSFDefault,
        SVSFlagsAsync
    }


    public enum SpeechStreamSeekPositionType
    {
        SSSPTRelativeToStart
    }


    public enum SpeechStreamFileMode
    {
        SSFMCreateForWrite
    }


    /// <summary>
    /// What audio samples are: the body of a WAV file's "fmt " chunk.
    /// </summary>
    public class SpAudioFormat
    {
        internal byte[] WaveFormat { get; set; }
    }


    /// <summary>
    /// Audio samples held in memory, in the stream's Format.
    /// </summary>
    public class SpMemoryStream
    {
        private readonly MemoryStream _data = new MemoryStream();

        public SpAudioFormat Format { get; set; }

        /// <summary>
        /// Hands back up to numberOfBytes bytes as a byte[] and returns how many there are.
        /// </summary>
        public int Read(out object data, int numberOfBytes)
        {
            byte[] buffer = new byte[numberOfBytes];
            int have = this._data.Read(buffer, 0, numberOfBytes);
            Array.Resize(ref buffer, have);
            data = buffer;
            return have;
        }

        public object Seek(object position, SpeechStreamSeekPositionType origin)
        {
            return this._data.Seek(Convert.ToInt64(position), SeekOrigin.Begin);
        }

        /// <summary>
        /// Takes espeak-ng's WAV output: its format, then its samples at the end of the stream.
        /// </summary>
        internal void WriteWave(Stream wave)
        {
            BinaryReader reader = new BinaryReader(wave);
            // skip "RIFF", its size and "WAVE"
            reader.ReadBytes(12);
            while (true)
            {
                string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                int size = reader.ReadInt32();
                if (id == "data")
                {
                    break;
                }

                byte[] body = reader.ReadBytes(size);
                if (id == "fmt ")
                {
                    this.Format = new SpAudioFormat { WaveFormat = body };
                }
            }


            // espeak-ng streams, so the data chunk's size is not known: it runs to the end
            wave.CopyTo(this._data);
        }
    }


    /// <summary>
    /// A WAV file of the samples written to it, in the stream's Format.
    /// </summary>
    public class SpFileStream
    {
        private FileStream _file;

        public SpAudioFormat Format { get; set; }

        public void Open(string fileName, SpeechStreamFileMode fileMode, bool doEvents)
        {
            // the header is written on Close, when the sizes are known
            this._file = new FileStream(fileName, FileMode.Create);
            this._file.Position = 28 + this.Format.WaveFormat.Length;
        }

        public int Write(object buffer)
        {
            byte[] data = (byte[])buffer;
            this._file.Write(data, 0, data.Length);
            return data.Length;
        }

        public void Close()
        {
            byte[] format = this.Format.WaveFormat;
            int dataLength = (int)this._file.Length - 28 - format.Length;
            this._file.Position = 0;
            using (BinaryWriter writer = new BinaryWriter(this._file))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(20 + format.Length + dataLength);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(format.Length);
                writer.Write(format);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataLength);
            }
        }
    }


    /// <summary>
    /// Speaks text through espeak-ng, into AudioOutputStream when it is set, else on the sound
    /// device.
    /// </summary>
    public class SpVoice
    {
        private Process _speech;

        /// <summary>
        /// From -10, slowest, through 0, normal, to 10, fastest: a third to three times espeak-ng's
        /// normal 175 words a minute.
        /// </summary>
        public int Rate { get; set; }

        public SpMemoryStream AudioOutputStream { get; set; }

        public int Speak(string text, SpeechVoiceSpeakFlags flags)
        {
            int speed = (int)Math.Round(175 * Math.Pow(3, this.Rate / 10.0));
            bool toStream = this.AudioOutputStream != null;
            ProcessStartInfo info = new ProcessStartInfo("espeak-ng", "--stdin -s " + speed + (toStream ? " --stdout" : string.Empty))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = toStream
            };


            // the text goes in on standard input, so no quoting can change it
            this._speech = Process.Start(info);
            byte[] input = new UTF8Encoding(false).GetBytes(text);
            this._speech.StandardInput.BaseStream.Write(input, 0, input.Length);
            this._speech.StandardInput.Close();
            if (toStream)
            {
                this.AudioOutputStream.WriteWave(this._speech.StandardOutput.BaseStream);
            }


            if (flags != SpeechVoiceSpeakFlags.SVSFlagsAsync)
            {
                this._speech.WaitForExit();
            }

            return 0;
        }

        /// <summary>
        /// Waits up to msTimeout milliseconds for the last speech to end; true when it has.
        /// </summary>
        public bool WaitUntilDone(int msTimeout)
        {
            return this._speech == null || this._speech.WaitForExit(msTimeout);
        }
    }
}
