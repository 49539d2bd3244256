/*
 * Checks Captcha with xUnit: its drawn colours and size, its defaults for zero, null and
 * out-of-range arguments, its WAV file against its in-memory sample stream, and that disposing it
 * frees the image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

using Xunit;


namespace FenviTec.Common.UI.Security.Tests
{
    public class CaptchaTests
    {
        /// <summary>
        /// Scans every pixel until one matches; ToArgb is compared because Color equality also
        /// weighs whether a colour is named, and GetPixel returns unnamed colours.
        /// </summary>
        private static bool HasPixel(Bitmap image, Color colour)
        {
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    if (image.GetPixel(x, y).ToArgb() == colour.ToArgb())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        [Fact]
        public void CaptchaDrawsTheTextOnAHatchWithSpecklesInTheTextColours()
        {
            Captcha captcha = new Captcha("aB3", 255, 200, 10, 90, 255, 200, 10, 90, 300, 100, 0);
            Assert.Equal("aB3", captcha.Text);
            Assert.Equal(new Size(300, 100), captcha.Image.Size);
            Assert.Equal(300, captcha.Width);
            Assert.Equal(100, captcha.Height);
            Assert.True(HasPixel(captcha.Image, Color.White));
            Assert.True(HasPixel(captcha.Image, Color.LightGray));
            Assert.True(HasPixel(captcha.Image, Color.FromArgb(255, 200, 10, 90)));
        }

        [Fact]
        public void CaptchaTakesItsDefaultsForZeroNullAndOutOfRangeValues()
        {
            Captcha captcha = new Captcha();
            // With no arguments the text is eight characters, matching Seed.GetSeed's default
            // length, on a 200 by 60 image.
            Assert.Equal(8, captcha.Text.Length);
            Assert.Equal(new Size(200, 60), captcha.Image.Size);

            // Zeros, nulls, 256 and -1 stand for unset or out-of-range values, so the test expects
            // a five-character text and a mid-grey pixel of 128,128,128.
            captcha = new Captcha(5, null, 0, 256, -1, 0, 0, 0, 0, 0, null, 0, 0, 0, 0, null, false);
            Assert.Equal(5, captcha.Text.Length);
            Assert.True(HasPixel(captcha.Image, Color.FromArgb(255, 128, 128, 128)));
        }

        [Fact]
        public void CreateSoundSpeaksTheTextSlowlyIntoAWavFile()
        {
            string filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            Captcha slow = new Captcha("aB3", 0, 0, 0, filename, true);
            Captcha normal = new Captcha(0, "aB3", 0, 0, 0, 0, 0, 0, 0, 0, null, 0, 0, 0, 0, null, true);

            byte[] file = File.ReadAllBytes(slow.SoundFilename);
            Assert.Equal(filename, slow.SoundFilename);
            Assert.Equal("RIFF", new string(file.Take(4).Select(b => (char)b).ToArray()));
            using (Stream stream = slow.SoundStream)
            {
                Assert.Equal(file.Length, stream.Length);
            }

            object data;
            slow.SpSoundStream.Read(out data, file.Length);
            // The stream holds only samples, while the file opens with a 44-byte header: 28 bytes
            // of RIFF, fmt and data fields plus a 16-byte format body.
            Assert.Equal(file.Skip(44), (byte[])data);

            Assert.EndsWith(".wav", normal.SoundFilename);
            Assert.False(File.Exists(Path.ChangeExtension(normal.SoundFilename, "tmp")));
            // Slower speech takes more samples, so the normal-rate file must be smaller than the
            // slow one, yet over 1000 bytes.
            Assert.InRange(new FileInfo(normal.SoundFilename).Length, 1000, file.Length - 1);
            File.Delete(slow.SoundFilename);
            File.Delete(normal.SoundFilename);
        }

        [Fact]
        public void ReadTextReturnsWhenTheSpeechIsDone()
        {
            string filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            new Captcha("aB3").ReadText(0);
            new Captcha("aB3", 0, 0, 0, filename, true).ReadText(0);
            File.Delete(filename);
        }

        [Fact]
        public void DisposeReleasesTheImage()
        {
            Bitmap image;
            using (Captcha captcha = new Captcha("aB3"))
            {
                image = captcha.Image;
            }

            // A disposed Bitmap throws ArgumentException on Width, which shows Dispose released
            // the image.
            Assert.Throws<ArgumentException>(() => image.Width);
        }
    }
}
