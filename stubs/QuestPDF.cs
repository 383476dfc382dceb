// Stand-in for the QuestPDF library, which is not served here: the calls PDF_Report makes. A page's
// content column flows top to bottom over A4 pages under its header and above its footer, and the
// pages are written by SkiaSharp's PDF backend.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    public interface IDocumentContainer { }

    public interface IContainer { }
}

namespace QuestPDF.Fluent
{
    internal class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageDescriptor> pages = new List<PageDescriptor>();
    }

    internal class Container : IContainer
    {
        private const float FontSize = 11, LineHeight = 18;
        private static readonly SKFont font = new SKFont(SKTypeface.Default, FontSize);
        internal float? height;
        internal string text;
        internal SKImage image;
        internal List<Container> items;

        internal float Measure(float width) =>
            items != null ? items.Sum(item => item.Measure(width))
            : image != null ? ImageSize(width).Height
            : text != null ? height ?? LineHeight
            : height ?? 0;

        // Scaled to the width, or to the fixed height when one is set, keeping the aspect ratio.
        private SKSize ImageSize(float width)
        {
            float drawHeight = height ?? width * image.Height / image.Width;
            return new SKSize(Math.Min(width, drawHeight * image.Width / image.Height), drawHeight);
        }

        internal void Draw(SKCanvas canvas, float x, float y, float width)
        {
            if (items != null)
                foreach (Container item in items)
                {
                    item.Draw(canvas, x, y, width);
                    y += item.Measure(width);
                }
            else if (image != null)
                canvas.DrawImage(image, SKRect.Create(new SKPoint(x, y), ImageSize(width)));
            else if (text != null)
                canvas.DrawText(text, x, y + FontSize + 2, SKTextAlign.Left, font, new SKPaint { Color = SKColors.Black });
        }
    }

    public class PageDescriptor
    {
        private const float Width = 595.28f, Height = 841.89f, Margin = 40, Gap = 12;
        private readonly Container header = new Container(), content = new Container(), footer = new Container();

        public IContainer Header() => header;
        public IContainer Content() => content;
        public IContainer Footer() => footer;

        internal void Render(SKDocument document)
        {
            float width = Width - 2 * Margin, footerHeight = footer.Measure(width);
            float top = Margin + header.Measure(width) + Gap, bottom = Height - Margin - footerHeight - Gap;
            SKCanvas canvas = null;
            float y = top;
            foreach (Container item in content.items ?? new List<Container> { content })
            {
                float itemHeight = item.Measure(width);
                // An item taller than a whole page still gets a fresh page and runs past the
                // footer here, whereas QuestPDF throws a layout exception for content that can
                // never fit.
                if (canvas == null || (y + itemHeight > bottom && y > top))
                {
                    if (canvas != null)
                        document.EndPage();
                    canvas = document.BeginPage(Width, Height);
                    header.Draw(canvas, Margin, Margin, width);
                    footer.Draw(canvas, Margin, Height - Margin - footerHeight, width);
                    y = top;
                }
                item.Draw(canvas, Margin, y, width);
                y += itemHeight;
            }
            document.EndPage();
        }
    }

    public class ColumnDescriptor
    {
        internal readonly List<Container> items = new List<Container>();

        public IContainer Item()
        {
            var item = new Container();
            items.Add(item);
            return item;
        }
    }

    public static class FluentExtensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)container).pages.Add(page);
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            ((Container)container).items = column.items;
        }

        public static void Text(this IContainer container, string text) => ((Container)container).text = text;

        public static void Image(this IContainer container, byte[] imageData) =>
            ((Container)container).image = SKImage.FromEncodedData(imageData) ?? throw new ArgumentException("The image could not be decoded.");

        public static IContainer Height(this IContainer container, float value)
        {
            ((Container)container).height = value;
            return container;
        }

        public static byte[] GeneratePdf(this IDocument document)
        {
            var container = new DocumentContainer();
            document.Compose(container);
            using var stream = new MemoryStream();
            using (SKDocument pdf = SKDocument.CreatePdf(stream))
            {
                foreach (PageDescriptor page in container.pages)
                    page.Render(pdf);
                pdf.Close();
            }
            return stream.ToArray();
        }
    }
}
