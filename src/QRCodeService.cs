/*
 * Turns text into a QR code image, by default first encrypting it with AES under a key and IV read
 * from configuration and writing the ciphertext as URL-safe Base64, which TryDecode reverses back
 * to the plain text. GenerateQRWithText loads that QR PNG, measures and draws a caption beneath it
 * in an embedded font, and wraps the result in a QRPrintable whose bytes QRCodePrinter lays into a
 * PDF. Each encrypt or decrypt call reads the key and IV from configuration anew.
 */
using com.seltenex.QR.DTOs;

using Microsoft.Extensions.Configuration;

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
using System.Text;

namespace com.seltenex.QR
{
    public class QRCodeService
    {
        private IConfiguration ConfigData;

        public QRCodeService(IConfiguration config)
        {
            ConfigData = config;
        }

        /// <summary>
        /// Both settings hold Base64 text; a missing entry throws ArgumentNullException and
        /// malformed Base64 throws FormatException.
        /// </summary>
        private byte[] GetKey() => Convert.FromBase64String(ConfigData["Qr:EncryptKey"] ?? throw new ArgumentNullException($"No Environment Variable Qris:EncryptKey"));
        private byte[] GetIV() => Convert.FromBase64String(ConfigData["Qr:EncryptIv"] ?? throw new ArgumentNullException($"No Environment Variable Qris:EncryptIv"));

        public string Encode(string plainText) // Plaintext string can be any raw string
        {
            using var aes = Aes.Create();
            aes.Key = GetKey();
            aes.IV = GetIV();
            // PKCS7 padding lets input of any length encrypt, rounding up to whole 16-byte blocks;
            // for example, 5 UTF-8 bytes become 16.
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            byte[] inputBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);

            // The 16 bytes from that example become 24 Base64 characters ending in "==", and
            // stripping the padding leaves 22.
            return Base64UrlEncode(encryptedBytes);
        }

        public bool TryDecode(string encodedText, out string plainText) // Returns True if successfully decoded
        {
            plainText = null;

            // Key and IV errors throw; only a bad code returns false
            using var aes = Aes.Create();
            aes.Key = GetKey();
            aes.IV = GetIV();
            aes.Padding = PaddingMode.PKCS7;

            // A null or malformed code, a length that is not a whole number of blocks, or bad
            // padding after decryption all land in the catch and give false.
            try
            {
                using var decryptor = aes.CreateDecryptor();
                byte[] encryptedBytes = Base64UrlDecode(encodedText);

                byte[] decryptedBytes =
                    decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                plainText = Encoding.UTF8.GetString(decryptedBytes);

                return true;
            }
            catch
            {
                plainText = null;
                return false; // Failed decryption
            }
        }

        private static string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");
        }

        private static byte[] Base64UrlDecode(string input)
        {
            // Add padding back if needed
            string s = input
                .Replace("-", "+")
                .Replace("_", "/");

            // Base64 text comes in groups of 4, so a remainder of 2 lacks "==" and a remainder of
            // 3 lacks "="; the 22-character code above has remainder 2. The replacements are
            // one-for-one, so input and s have the same length.
            switch (input.Length % 4)
            {
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
            }

            return Convert.FromBase64String(s);
        }

        public byte[] GenerateQRImage(string input, bool ForceEncode = true)
        {
            string value = input;
            // With ForceEncode false, the input goes into the code unencrypted.
            if (ForceEncode)
            {
                value = Encode(input);
            }

            using var qrGenerator = new QRCodeGenerator();
            // Error-correction level Q lets a code still scan with roughly a quarter of it
            // damaged.
            using var qrCodeData = qrGenerator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);

            // Each module becomes a 20-pixel square, so the image width is 20 times the module
            // count.
            return qrCode.GetGraphic(pixelsPerModule: 20);
        }

        /// <summary>
        /// A new collection is built on each call, so every caption reloads the font from the
        /// assembly.
        /// </summary>
        private static Font LoadDefaultFont()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("com.seltenex.QR.fonts.Roboto-Bold.ttf");
            var collection = new FontCollection();
            FontFamily family = collection.Add(stream);
            return family.CreateFont(50);
        }

        public QRPrintable GenerateQRWithText(string input, string customInput="", bool ForceEncode = true)
        {
            // An empty caption falls back to the input as given, not the encrypted value stored in
            // the code.
            if (string.IsNullOrEmpty(customInput))
            {
                customInput = input;
            }
            // Load QR image
            using var qrImage = Image.Load<Rgba32>(GenerateQRImage(input, ForceEncode));

            // Font (embedded resource)
            var font = LoadDefaultFont();

            // Text measurement
            var textOptions = new TextOptions(font)
            {
                WrappingLength = qrImage.Width
            };

            // Wrapping at the QR width breaks a long caption into lines, and the measured height
            // covers them all.
            FontRectangle textSize = TextMeasurer.MeasureSize(customInput, textOptions);

            // Final canvas size
            int padding = 100;
            int finalWidth = qrImage.Width;
            // For example, a 660-pixel QR with 60 pixels of text gives a 660 by 820 canvas.
            int finalHeight = qrImage.Height + (int)textSize.Height + padding;

            using var finalImage = new Image<Rgba32>(finalWidth, finalHeight);

            // The fill comes first because the new canvas starts transparent. The text origin sits
            // 25 pixels (padding / 4) below the QR, centred horizontally.
            finalImage.Mutate(ctx =>
            {
                // White background
                ctx.Fill(Color.White);

                // Draw QR
                ctx.DrawImage(qrImage, new Point(0, 0), 1f);

                // Draw text
                var richTextOptions = new RichTextOptions(font)
                {
                    Origin = new PointF(finalWidth / 2f, qrImage.Height + padding / 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    WrappingLength = finalWidth
                };
                ctx.DrawText(richTextOptions, customInput, Color.Black);
            });

            using var ms = new MemoryStream();
            var encoder = new PngEncoder
            {
                ColorType = PngColorType.Rgb,

                CompressionLevel = PngCompressionLevel.DefaultCompression,

                BitDepth = PngBitDepth.Bit8,
                FilterMethod = PngFilterMethod.Adaptive

            };
            // Saving as 8-bit RGB drops the alpha channel, which the white fill already made
            // opaque.
            finalImage.Save(ms, encoder);

            // QRPrintable copies the stream's bytes, so disposing the stream afterwards is fine.
            return new QRPrintable(ms);
        }
    }
}
