/*
 * Turns a string into a QR code PNG, by default after encrypting it with AES under a fixed key and
 * IV and writing the ciphertext as URL-safe Base64, and can draw label text under the code. Encode
 * and TryDecode share the same key, IV and PKCS7 padding, so TryDecode only reverses output of
 * Encode. GenerateQRWithInput builds on GenerateQRImage: it loads that PNG back, stacks it above
 * measured text on a white canvas and encodes the result again.
 */
using QRCoder;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace com.seltenex.QR
{
    public static class QRCodeUtility
    {
        /// <summary>
        /// Both values are read by Encode and TryDecode alike; changing either makes codes produced
        /// before the change fail in TryDecode.
        /// </summary>
        private static readonly byte[] Key = Convert.FromBase64String("mHwHZdT2wK/O5py7iWfTZULS5ilQvBzhcnNZZS0N1Qs="); // contoh key AES-256
        private static readonly byte[] IV = Convert.FromBase64String("FIzIytg7A2zPSluY9ex+6g=="); // IV 16 byte

        public static string Encode(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            // PKCS7 pads to a whole 16-byte block, so a 5-byte input gives 16 cipher bytes and a
            // 16-byte input gives 32.
            var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            return Base64UrlEncode(cipherBytes);
        }

        /// <summary>
        /// Any failure, such as null input, text that is not valid Base64, or padding that does not
        /// check out after decryption, is caught and reported as false with plainText null instead
        /// of thrown.
        /// </summary>
        public static bool TryDecode(string encodedText, out string plainText)
        {
            plainText = null;
            try
            {
                using var aes = Aes.Create();
                aes.Key = Key;
                aes.IV = IV;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                var cipherBytes = Base64UrlDecode(encodedText);
                var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

                plainText = System.Text.Encoding.UTF8.GetString(plainBytes);
                return true;
            }
            catch
            {
                plainText = null;
                return false;
            }
        }

        private static string Base64UrlEncode(byte[] input)
        {
            // Swaps the two characters that are unsafe in URLs and drops the '=' padding; for
            // example, 16 cipher bytes give 24 Base64 characters ending in '==', returned as 22.
            return Convert.ToBase64String(input)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");
        }

        private static byte[] Base64UrlDecode(string input)
        {
            string s = input.Replace("-", "+").Replace("_", "/");
            // Restores the dropped padding from the length: 22 characters leave remainder 2, so
            // '==' is added. Remainder 1 cannot come from Base64Url output and makes
            // FromBase64String throw.
            switch (input.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
     
        public static byte[] GenerateQRImage(string input, bool ForceEncode = true)
        {
            string InputEncoded = input;
            if (ForceEncode)
            {
                // With ForceEncode false, the raw input goes into the QR code unchanged.
                InputEncoded = Encode(input);
            }
            using var qrGenerator = new QRCodeGenerator();
            // ECC level Q lets about a quarter of the code be damaged and still read.
            using var qrCodeData = qrGenerator.CreateQrCode(InputEncoded, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);

            // Module size 20 px per module (ukuran QR cukup besar)
            return qrCode.GetGraphic(20);

        }

        public static byte[] GenerateQRWithInput(string input,string customInput="", bool ForceEncode = true)
        {
            // The label defaults to the raw input, not to the encrypted text placed in the code.
            if (String.IsNullOrEmpty(customInput))
            {
                customInput = input;
            }
            byte[] qrBytes = GenerateQRImage(input, ForceEncode);

            using var qrImage = Image.Load<Rgba32>(qrBytes);
            Font font = LoadDefaultFont(); // bisa ganti sesuai font yang tersedia

            // Ukur tinggi teks
            var textSize = TextMeasurer.MeasureSize(customInput, new TextOptions(font)
            {
                WrappingLength = qrImage.Width
            });

            int padding = 100; // ruang untuk teks
            int finalWidth = qrImage.Width;
            // For example, a 580 px code with 60 px of measured text gives 580 + 60 + 100 = 740
            // px.
            int finalHeight = qrImage.Height + (int)textSize.Height + padding;

            using var finalImage = new Image<Rgba32>(finalWidth, finalHeight);

            // Text starts a quarter of the padding (25 px) below the code, leaving 75 px under it;
            // it is centered and wraps at the image width, the same width used when measuring.
            finalImage.Mutate(ctx =>
            {
                ctx.Fill(Color.White); // warna background
                ctx.DrawImage(qrImage, new Point(0, 0), 1f); // gambar QR

                // Posisi teks di tengah bawah QR
                var options = new RichTextOptions(font)
                {
                    Origin = new PointF(finalWidth / 2f, qrImage.Height + padding / 4f),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    WrappingLength = finalWidth
                };

                ctx.DrawText(options, customInput, Color.Black);
            });

            // Ubah gambar ke PNG byte array
            using var outputStream = new MemoryStream();
            // The Rgb colour type stores no alpha channel, and the canvas is filled white first,
            // so nothing relies on transparency.
            var encoder = new PngEncoder
            {
                ColorType = PngColorType.Rgb,
                CompressionLevel = PngCompressionLevel.DefaultCompression,
                BitDepth = PngBitDepth.Bit8,
                FilterMethod = PngFilterMethod.Adaptive,
            };
            finalImage.Save(outputStream, encoder);
            return outputStream.ToArray();
        }

        private static Font LoadDefaultFont()
        {
            // Reads the embedded font on every call into a new collection; size 50 is the size
            // used both to measure and to draw the label.
            var assembly = Assembly.GetExecutingAssembly();
            using var fontStream = assembly.GetManifestResourceStream("com.seltenex.QR.fonts.Roboto-Bold.ttf");
            var fontCollection = new FontCollection();
            FontFamily family = fontCollection.Add(fontStream);
            return family.CreateFont(50); // ukuran font
        }
    }
}
