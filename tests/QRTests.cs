/*
 * Checks the QR services end to end: each test builds a QRCodeService from an in-memory
 * configuration with a fresh random IV and, unless told otherwise, a random key, then encodes
 * text, renders it and reads it back. ReadQR decodes rendered PNGs with ZXing, so images and
 * labels are judged by what a scanner reads. The label tests also inspect pixels and PDF page
 * sizes, and QRCodeUtility is called through its static members with no configuration.
 */
using com.seltenex.QR.DTOs;

using Microsoft.Extensions.Configuration;

using PdfSharp.Pdf.IO;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Xunit;

using ZXing;

namespace com.seltenex.QR.Tests
{
    public class QRTests
    {
        private static QRCodeService Service(bool withKey = true)
        {
            // The IV is 16 random bytes and the key 32, both given as Base64 because in-memory
            // configuration holds only strings.
            var values = new Dictionary<string, string> { ["Qr:EncryptIv"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) };
            if (withKey)
            {
                values["Qr:EncryptKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            }
            return new QRCodeService(new ConfigurationBuilder().AddInMemoryCollection(values).Build());
        }

        // Reads the QR in a PNG back.
        private static string ReadQR(byte[] png)
        {
            using var image = Image.Load<Rgb24>(png);
            // Rgb24 takes 3 bytes a pixel, so a 100 by 100 image needs 30,000 bytes, row after
            // row, as the RGB24 luminance source expects.
            var pixels = new byte[image.Width * image.Height * 3];
            image.CopyPixelDataTo(pixels);
            var source = new RGBLuminanceSource(pixels, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGB24);
            // Decode gives null when it finds no code, and the ?. passes that on as a null string
            // instead of throwing.
            return new BarcodeReaderGeneric().Decode(source)?.Text;
        }

        [Fact]
        public void EncodeThenTryDecodeGivesTheTextBackAndRejectsOthers()
        {
            var service = Service();
            Assert.True(service.TryDecode(service.Encode("ITEM-001"), out var text));
            Assert.Equal("ITEM-001", text);
            Assert.False(service.TryDecode("not-a-code", out text));
            Assert.Null(text);
        }

        [Fact]
        public void MissingKeyThrows()
        {
            Assert.Throws<ArgumentNullException>(() => Service(withKey: false).Encode("ITEM-001"));
        }

        [Fact]
        public void QRImageHoldsTheCodeOrTheText()
        {
            var service = Service();
            // By default the QR holds the encoded form, so the scanned text must pass TryDecode;
            // with false it holds the plain text, which reads back unchanged.
            Assert.True(service.TryDecode(ReadQR(service.GenerateQRImage("ITEM-001")), out var text));
            Assert.Equal("ITEM-001", text);
            Assert.Equal("ITEM-001", ReadQR(service.GenerateQRImage("ITEM-001", false)));
        }

        [Fact]
        public void LabelHasTheQRAndCaptionInkOnWhite()
        {
            var service = Service();
            byte[] label = service.GenerateQRWithText("ITEM-001", "Pallet 2").GetBytes();
            Assert.True(service.TryDecode(ReadQR(label), out var text));
            Assert.Equal("ITEM-001", text);

            using var image = Image.Load<Rgb24>(label);
            // The label must be taller than wide, and its bottom-left pixel pure white; the test
            // treats the rows from y equal to the width downward as the caption area.
            Assert.True(image.Height > image.Width);
            Assert.Equal(new Rgb24(255, 255, 255), image[0, image.Height - 1]);
            bool ink = false;
            for (int y = image.Width; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    // A red channel below 128 counts as ink, so one dark pixel anywhere in the
                    // caption area is enough.
                    ink |= image[x, y].R < 128;
                }
            }
            Assert.True(ink);
        }

        [Fact]
        public void LabelsPdfHasAPageOf40By60MmALabel()
        {
            var service = Service();
            var labels = new List<QRPrintable> { service.GenerateQRWithText("ITEM-001"), service.GenerateQRWithText("Pallet 2") };
            using var pdf = PdfReader.Open(new MemoryStream(QRCodePrinter.CreateLabelPagesPdf(labels)), PdfDocumentOpenMode.Import);
            Assert.Equal(2, pdf.PageCount);
            foreach (var page in pdf.Pages)
            {
                // 40 mm is 40 × 72 / 25.4 ≈ 113.4 pt and 60 mm ≈ 170.1 pt, compared to one decimal
                // place.
                Assert.Equal(40 * 72 / 25.4, page.Width.Point, 1);
                Assert.Equal(60 * 72 / 25.4, page.Height.Point, 1);
            }
        }

        [Fact]
        public void UtilityRoundTripsWithItsOwnKeyAndItsLabelReadsBack()
        {
            Assert.True(QRCodeUtility.TryDecode(QRCodeUtility.Encode("ITEM-001"), out var text));
            Assert.Equal("ITEM-001", text);
            Assert.True(QRCodeUtility.TryDecode(ReadQR(QRCodeUtility.GenerateQRWithInput("ITEM-001")), out text));
            Assert.Equal("ITEM-001", text);
        }
    }
}
