// Stand-in for QuestPDF, which can't be had here: only the members that QRCodePrinter calls.
// Pages of one size stack a column of images; PDFsharp writes the PDF.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community
    }

    // Millimetre is the one unit called for.
    public enum Unit
    {
        Millimetre
    }

    // No text is drawn, so the style keeps nothing.
    public class TextStyle
    {
        public TextStyle FontSize(float size) => this;
    }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public interface IContainer
    {
        void Column(Action<ColumnDescriptor> handler);
        void Image(byte[] imageData);
    }
}

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> Pages = new List<PageDescriptor>();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }

        // Lays each page's column out down its content area; an item that does not fit goes on a new page.
        public void GeneratePdf(Stream stream)
        {
            if (Settings.License == null)
            {
                throw new InvalidOperationException("QuestPDF.Settings.License is not set.");
            }
            using var pdf = new PdfDocument();
            foreach (var page in Pages)
            {
                double width = page.Width - 2 * page.MarginPt;
                double height = page.Height - 2 * page.MarginPt;
                double top = 0;
                XGraphics gfx = null;
                // Only images on the items of a column set straight on Content are drawn; an image
                // given to Content itself or inside a nested column is skipped, while QuestPDF
                // draws both.
                foreach (var item in page.Body.Items)
                {
                    var image = XImage.FromStream(new MemoryStream(item.ImageData));
                    double w = width;
                    double h = width * image.PixelHeight / image.PixelWidth;
                    if (h > height)
                    {
                        w *= height / h;
                        h = height;
                    }
                    if (gfx == null || top + h > height)
                    {
                        gfx?.Dispose();
                        gfx = XGraphics.FromPdfPage(AddPage(pdf, page));
                        top = 0;
                    }
                    gfx.DrawImage(image, page.MarginPt, page.MarginPt + top, w, h);
                    top += h;
                }
                if (gfx == null)
                {
                    AddPage(pdf, page);
                }
                gfx?.Dispose();
            }
            pdf.Save(stream, false);
        }

        private static PdfPage AddPage(PdfDocument pdf, PageDescriptor page)
        {
            PdfPage pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Width);
            pdfPage.Height = XUnit.FromPoint(page.Height);
            return pdfPage;
        }
    }

    public class PageDescriptor
    {
        /// <summary>
        /// A page whose Size is never called keeps 0 by 0 here, where QuestPDF falls back to A4.
        /// </summary>
        internal double Width;
        internal double Height;
        internal double MarginPt;
        internal readonly Container Body = new Container();

        private static double Points(float value, Unit unit) => value * 72 / 25.4;

        public void Size(float width, float height, Unit unit)
        {
            Width = Points(width, unit);
            Height = Points(height, unit);
        }

        public void Margin(float value, Unit unit) => MarginPt = Points(value, unit);
        /// <summary>
        /// The returned style is dropped, so a default text style has no effect here, unlike
        /// QuestPDF.
        /// </summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => handler(new TextStyle());
        public IContainer Content() => Body;
    }

    public class ColumnDescriptor
    {
        internal readonly List<Container> Items = new List<Container>();

        public IContainer Item()
        {
            var item = new Container();
            Items.Add(item);
            return item;
        }
    }

    internal class Container : IContainer
    {
        internal List<Container> Items = new List<Container>();
        internal byte[] ImageData;

        public void Column(Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Items = column.Items;
        }

        public void Image(byte[] imageData) => ImageData = imageData;
    }
}
