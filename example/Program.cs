using System;
using System.Drawing.Imaging;
using System.IO;


namespace FenviTec.Common.UI.Security.Example
{
    /// <summary>
    /// Example.exe OUT.png [TEXT]: makes a captcha of TEXT (a random seed when it is left out),
    /// saves its image to OUT.png and its sound to OUT.wav, prints its text and sound file, then
    /// reads the text aloud.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string text = args.Length > 1 ? args[1] : null;
            using (Captcha captcha = new Captcha(text, 0, 0, 0, Path.ChangeExtension(args[0], "wav"), true))
            {
                captcha.Image.Save(args[0], ImageFormat.Png);
                Console.WriteLine(captcha.Text);
                Console.WriteLine(captcha.SoundFilename);

                // the rate the sound file was made at
                captcha.ReadText(-4);
            }
        }
    }
}
