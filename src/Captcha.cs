using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

using SpeechLib;


namespace FenviTec.Common.UI.Security
{
    public class Captcha : IDisposable
    {
        /// <summary>
        /// Passed to SpVoice.Rate, where negative values slow the speech.
        /// </summary>
        private const int DefaultSpeachRate = -4;

        private const string DefaultFontFamily = "Arial Slashed";

        /// <summary>
        /// Text may measure up to 1.2 times the image width before the font shrinks; a value of 0
        /// or less passed to the constructor keeps this default.
        /// </summary>
        private readonly double _relativeFontSize = 1.2;

        private readonly Random _random = new Random();

        private FontFamily _family;

        private string _soundText;

        private bool _createSound;

        #region Constructors

        /// <summary>
        /// Zeros and nulls in this call mean "use the default": 200x60 image, grey colours, an
        /// 8-character random seed, and no sound.
        /// </summary>
        public Captcha()
            : this(
                text: null,
                length: 0,
                alpha: 0,
                red: 0,
                green: 0,
                blue: 0,
                alphaBk: 0,
                redBk: 0,
                greenBk: 0,
                blueBk: 0,
                soundFileName: null,
                soundFileRate: DefaultSpeachRate,
                width: 0,
                height: 0,
                relativeFontSize: 0,
                fontFamily: null,
                createSound: false)
        {
        }


        public Captcha(string text)
            : this(
                text: text,
                length: 0,
                alpha: 0,
                red: 0,
                green: 0,
                blue: 0,
                alphaBk: 0,
                redBk: 0,
                greenBk: 0,
                blueBk: 0,
                soundFileName: null,
                soundFileRate: DefaultSpeachRate,
                width: 0,
                height: 0,
                relativeFontSize: 0,
                fontFamily: null,
                createSound: false)
        {
        }


        public Captcha(string text, int width, int height, double relativeFontSize)
            : this(
                text: text,
                length: 0,
                alpha: 0,
                red: 0,
                green: 0,
                blue: 0,
                alphaBk: 0,
                redBk: 0,
                greenBk: 0,
                blueBk: 0,
                soundFileName: null,
                soundFileRate: DefaultSpeachRate,
                width: width,
                height: height,
                relativeFontSize: relativeFontSize,
                fontFamily: null,
                createSound: false)
        {
        }

        public Captcha(
            string text, 
            int alpha, 
            int red, 
            int green, 
            int blue, 
            int alphaBk, 
            int redBk, 
            int greenBk, 
            int blueBk, 
            int width,
            int height, 
            double relativeFontSize)
            : this(
                text: text,
                length: 0,
                alpha: alpha,
                red: red,
                green: green,
                blue: blue,
                alphaBk: alphaBk,
                redBk: redBk,
                greenBk: greenBk,
                blueBk: blueBk,
                soundFileName: null,
                soundFileRate: DefaultSpeachRate,
                width: width,
                height: height,
                relativeFontSize: relativeFontSize,
                fontFamily: null,
                createSound: false)
        {
        }


        public Captcha(string text, int width, int height, double relativeFontSize, string filename, bool createSound)
            : this(
                text: text,
                length: 0,
                alpha: 0,
                red: 0,
                green: 0,
                blue: 0,
                alphaBk: 0,
                redBk: 0,
                greenBk: 0,
                blueBk: 0,
                soundFileName: filename,
                soundFileRate: DefaultSpeachRate,
                width: width,
                height: height,
                relativeFontSize: relativeFontSize,
                fontFamily: null,
                createSound: createSound)
        {
        }


        /// <summary>
        /// Creates a Captcha image and optionally a corresponding sound file.
        /// </summary>
        /// <param name="length">
        /// The length of the text to be generated.
        /// If 0 the default 8 is used.
        /// </param>
        /// <param name="text">
        /// The text string to use in the Captcha.
        /// If null, a random string is created.
        /// </param>
        /// <param name="alpha">
        /// The transparency of Captcha text colour.
        /// </param>
        /// <param name="red">
        /// The red content of the Captcha text colour.
        /// </param>
        /// <param name="green">
        /// The green content of the Captcha text colour.
        /// </param>
        /// <param name="blue">
        /// The blue content of the Captcha text colour.
        /// </param>
        /// <param name="alphaBk">
        /// The transparency of Captcha text background colour.
        /// </param>
        /// <param name="redBk">
        /// The red content of the Captcha text background colour.
        /// </param>
        /// <param name="greenBk">
        /// The green content of the Captcha text background colour.
        /// </param>
        /// <param name="blueBk">
        /// The blue content of the Captcha text background colour.
        /// </param>
        /// <param name="soundFileName">
        /// The name of the file to write the sound data to.
        /// If null a filename is generated.
        /// </param>
        /// <param name="soundFileRate">
        /// The speed of the speach.
        /// </param>
        /// <param name="width">
        /// The width of the image.
        /// </param>
        /// <param name="height">
        /// The height of the image.
        /// </param>
        /// <param name="relativeFontSize">
        /// The size of the font with respect to the width of the image.
        /// </param>
        /// <param name="fontFamily">
        /// The name of the font family to use.
        /// If null, the default font family is used; if the font cannot be created, generic serif is used.
        /// </param>
        /// <param name="createSound">
        /// If true, a sound file is generated.
        /// </param>
        public Captcha(
            int length,
            string text,
            int alpha,
            int red,
            int green,
            int blue,
            int alphaBk,
            int redBk,
            int greenBk,
            int blueBk,
            string soundFileName,
            int soundFileRate,
            int width,
            int height,
            double relativeFontSize,
            string fontFamily,
            bool createSound)
        {
            // initialise the length
            length = length > 0 ? length : Seed.DefaultLength;


            // initialise the size
            this.Width = width > 0 ? width : this._width;
            // Size is set before GenerateImage runs, because the bitmap and the font fitting both
            // read Width and Height.
            this.Height = height > 0 ? height : this._height;
            this._relativeFontSize = relativeFontSize > 0 ? relativeFontSize : this._relativeFontSize;


            // initialise the soundtext
            this.Text = text ?? Seed.GetSeed(length);


            // initialise the font
            this.SetFamilyName(fontFamily ?? DefaultFontFamily);


            // initialise the colours
            this.SetFontColours(alpha, red, green, blue, alphaBk, redBk, greenBk, blueBk);


            // create the image
            this.GenerateImage();


            // create the sound file
            this._createSound = createSound;
            // The order matters here. The sound text must exist before the stream is rendered, and
            // the stream must be rendered before it is copied to the file.
            if (this._createSound)
            {
                // create a speakable version of the text
                this.SetSoundText();


                // generate the sound filename
                this.SoundFilename = soundFileName ?? Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), "wav"));


                // generate the sound stream
                this.GetSoundStream(soundFileRate);


                // generate the sound file
                this.GetSoundFile();
            }
        }

        #endregion

        #region Properties

        public string Text { get; private set; }


        public Bitmap Image { get; private set; }


        public string SoundFilename { get; private set; }


        public Stream SoundStream
        {
            // Each read opens a new FileStream on the sound file, so the caller owns and must
            // dispose it. It only works after a sound file was created.
            get { return new FileStream(this.SoundFilename, FileMode.Open); }
        }


        /// <summary>
        /// Left positioned at the start after construction, so a consumer can read it from the
        /// beginning.
        /// </summary>
        public SpMemoryStream SpSoundStream { get; private set; }


        private int _width = 200;

        public int Width
        {
            get { return this._width; }
            private set { this._width = value; }
        }


        private int _height = 60;

        public int Height
        {
            get { return this._height; }
            private set { this._height = value; }
        }


        private int _alpha = 255;


        private int _red = 128;


        private int _green = 128;


        private int _blue = 128;


        private int _alphaBk = 255;


        private int _redBk = 128;


        private int _greenBk = 128;


        private int _blueBk = 128;

        #endregion

        #region Private Functions

        private void SetFontColours(int alpha, int red, int green, int blue, int alphaBk, int redBk, int greenBk, int blueBk)
        {
            // initialise colour settings
            this._alpha = alpha > 0 && alpha <= 255 ? alpha : this._alpha;
            // Only values from 1 to 255 are taken; 0 means "keep the default 128", so a channel
            // cannot be set to 0 through the constructor.
            this._red = red > 0 && red <= 255 ? red : this._red;
            this._green = green > 0 && green <= 255 ? green : this._green;
            this._blue = blue > 0 && blue <= 255 ? blue : this._blue;

            this._alphaBk = alphaBk > 0 && alphaBk <= 255 ? alphaBk : this._alphaBk;
            this._redBk = redBk > 0 && redBk <= 255 ? redBk : this._redBk;
            this._greenBk = greenBk > 0 && greenBk <= 255 ? greenBk : this._greenBk;
            this._blueBk = blueBk > 0 && blueBk <= 255 ? blueBk : this._blueBk;
        }

        private void SetFamilyName(string family)
        {
            // check for installed font
            try
            {
                // Building a Font here only tests whether the family can be resolved. A family that
                // is not installed is silently replaced by another, so the generic serif family is
                // used instead when the names differ, as it is when this throws.
                using (Font font = new Font(family, 12))
                {
                    this._family = string.Equals(font.Name, family, StringComparison.OrdinalIgnoreCase) ? font.FontFamily : FontFamily.GenericSerif;
                }
            }
            catch (Exception)
            {
                // use generic serif
                this._family = FontFamily.GenericSerif;
            }
        }

        /// <summary>
        /// Converts the text string into a read, speakable version.
        /// </summary>
        private void SetSoundText()
        {
            StringBuilder ans = new StringBuilder();
            for (int i = 0; i < this.Text.Length; i++)
            {
                char c = this.Text[i];
                // Separating characters with ", " and ending with "." makes the voice say each
                // character on its own. For example, "aB3" becomes "a, B, 3.".
                if (i != this.Text.Length - 1)
                {
                    ans.AppendFormat("{0}, ", c);
                }
                else
                {
                    ans.AppendFormat("{0}.", c);
                }
            }


            // store the formatted soundtext
            this._soundText = ans.ToString();
        }

        /// <summary>
        /// Creates a bitmap image of the passed text.
        /// </summary>
        private void GenerateImage()
        {
            Bitmap image = new
                Bitmap(this.Width, this.Height, PixelFormat.Format32bppArgb);


            Graphics g = Graphics.FromImage(image);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
            // Adding a hatch
            HatchBrush hBrush = new HatchBrush(
                HatchStyle.SmallConfetti, Color.LightGray, Color.White);
            g.FillRectangle(hBrush, rect);


            SizeF size;
            // The size starts one point above the image height because the loop decrements before
            // its first measurement. The first size tried therefore equals the height, for example
            // 60 for the default image.
            float fontSize = rect.Height + 1;

            Font font = null;
            do
            {
                // Shrinks one point at a time until the text width is within Width *
                // _relativeFontSize, for example 240 px for the default 200 px image.
                fontSize--;
                font?.Dispose();
                font = new Font(this._family, fontSize, FontStyle.Bold);
                size = g.MeasureString(this.Text, font);
            }
            while (size.Width > rect.Width * this._relativeFontSize);


            StringFormat format = new StringFormat
                                      {
                                          Alignment = StringAlignment.Center, 
                                          LineAlignment = StringAlignment.Center, 
                                          Trimming = StringTrimming.None
                                      };


            // Drawing the text as a path lets it be warped as geometry rather than as pixels.
            GraphicsPath path = new GraphicsPath();
            path.AddString(this.Text, font.FontFamily, (int)font.Style, font.Size, rect, format);


            // Warp
            PointF[] pointfl = {
                            new PointF(this._random.Next(rect.Width) / 4f, this._random.Next(rect.Height) / 4f),
                            new PointF(rect.Width - this._random.Next(rect.Width) / 4f, 
                                this._random.Next(rect.Height) / 4f),
                            new PointF(this._random.Next(rect.Width) / 4f, 
                                rect.Height - this._random.Next(rect.Height) / 4f), 
                            new PointF(rect.Width - this._random.Next(rect.Width) / 4f, 
                                rect.Height - this._random.Next(rect.Height) / 4f) };
            Matrix matrix = new Matrix();
            matrix.Translate(0, 0);
            path.Warp(pointfl, rect, matrix, WarpMode.Perspective, 0);


            // add colour
            hBrush.Dispose();
            hBrush = new HatchBrush(
                HatchStyle.LargeConfetti, 
                Color.FromArgb(this._alpha, this._red, this._green, this._blue), 
                Color.FromArgb(this._alphaBk, this._redBk, this._greenBk, this._blueBk));
            // The same brush, in the text colours, is reused for the speckles below so the noise
            // matches the glyphs.
            g.FillPath(hBrush, path);


            // we introduce some random spots
            int n = Math.Max(rect.Width, rect.Height);
            // The number of spots scales with area: 200*60/30 = 400 spots. Each spot is up to n/50
            // - 1 pixels wide and high, so Next(4) gives 0 to 3 px for a 200 px side.
            for (int i = 0; i < rect.Width * rect.Height / 30; i++)
            {
                int x = this._random.Next(rect.Width);
                int y = this._random.Next(rect.Height);
                int w = this._random.Next(n / 50); int h = this._random.Next(n / 50);
                g.FillEllipse(hBrush, x, y, w, h);
            }



            // cleanup
            font.Dispose();
            hBrush.Dispose();
            matrix.Dispose();
            path.Dispose();
            format.Dispose();
            g.Dispose();


            // store the image
            this.Image = image;
        }

        private void GetSoundStream(int rate)
        {
            // create the voice object
            SpVoice sound = new SpVoice { Rate = rate };


            // The speech is rendered into memory, so nothing is played through the sound card
            // here.
            SpMemoryStream dataStream = new SpMemoryStream();
            try
            {
                // open the stream on the wave device
                sound.AudioOutputStream = dataStream;


                // render the WAV
                sound.Speak(this._soundText, SpeechVoiceSpeakFlags.SVSFDefault);
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception type and stack are not carried
                // on.
                throw new Exception(ex.Message);
            }


            // close the stream
            sound.AudioOutputStream = null;
            dataStream.Seek(0, SpeechStreamSeekPositionType.SSSPTRelativeToStart);


            // output the audio object
            this.SpSoundStream = dataStream;
        }


        private void GetSoundFile()
        {
            // The file takes the memory stream's format so the WAV header matches the rendered
            // audio.
            SpFileStream file = new SpFileStream { Format = this.SpSoundStream.Format };


            try
            {
                file.Open(this.SoundFilename, SpeechStreamFileMode.SSFMCreateForWrite, false);
                while (true)
                {
                    object data;
                    long have = this.SpSoundStream.Read(out data, 1000);
                    if (have > 0)
                    {
                        file.Write(data);
                    }


                    // A read shorter than the 1000-byte chunk means the stream is exhausted, so
                    // the loop ends.
                    if (have != 1000)
                    {
                        break;
                    }
                }


                file.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


            // reset the sound stream
            this.SpSoundStream.Seek(0, SpeechStreamSeekPositionType.SSSPTRelativeToStart);
        }

        #endregion

        #region Public Functions

        public void ReadText(int rate)
        {
            // do nothing if a sound file was not created
            if (!this._createSound)
            {
                // Playback is tied to createSound because _soundText is only built when a sound
                // file is requested.
                return;
            }


            // create the voice object
            SpVoice sound = new SpVoice { Rate = rate };


            // send the request to the sound card
            sound.Speak(this._soundText, SpeechVoiceSpeakFlags.SVSFlagsAsync);


            // wait until it is completed
            sound.WaitUntilDone(600000000);
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the bitmap is released here; the sound stream and the sound file are left
                // as they are.
                this.Image.Dispose();
            }
        }
        #endregion
    }
}
