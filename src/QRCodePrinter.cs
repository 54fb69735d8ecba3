using System;
using System.Collections.Generic;
using System.IO;
using com.seltenex.QR.DTOs;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace com.seltenex.QR
{
    public static class QRCodePrinter
    {
        // converts mm to postscript point units
        private const Double MmToPoint = 2.83465;

        /// <summary>
        /// Generates a PDF file containing the labels, with the page sized for a
        /// single label. Label size is controlled in QuestPDF.
        /// </summary>
        /// <param name="qrImages">
        /// Labels to print. See the QRPrintable class.
        /// </param>
        /// <returns>
        /// The PDF file contents.
        /// </returns>
        public static byte[] CreateLabelPagesPdf (
            List<QRPrintable> qrImages, Double labelWidthMm = 40, Double labelHeightMm = 60,
            Double marginMm = 4)
        {
            // QuestPDF will not generate without a license setting, so this must run before
            // GeneratePdf.
            QuestPDF.Settings.License = LicenseType.Community;
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // With the defaults, the page is 40 x 60 mm with 4 mm margins, leaving 32 x 52
                    // mm for each label.
                    page.Size((float)labelWidthMm, (float)labelHeightMm, Unit.Millimetre);
                    page.Margin((float)marginMm, Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontSize(12));
                    page.Content().Column(col =>
                    {
                        // Each image is its own column item, and the column continues onto a new
                        // label-sized page when the next image does not fit.
                        foreach (var qrImage in qrImages)
                        {
                            col.Item().Image(qrImage.GetBytes());
                        }
                        
                    });
                });
            });
            using (var memoryStream = new MemoryStream())
            {
                // Layout and rendering happen here; Document.Create only records the description.
                document.GeneratePdf(memoryStream);

                return memoryStream.ToArray();
            }
        }
        
    }
}
