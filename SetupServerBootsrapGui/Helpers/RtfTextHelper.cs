/*
 * Lets XAML bind RTF content to a RichTextBox through an attached property. Setting RtfDocument on
 * a RichTextBox builds a fresh FlowDocument from the stored RTF bytes. It applies an icon font
 * from the application resources and a size of 14 to all of the text, then swaps the result in as
 * the box's document.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Help class for <c>RichTextBoxt</c>
    /// </summary>
    public class RichTextBoxHelper
    {
        /// <summary>
        /// The change callback does the actual loading, so the value has an effect only when set on
        /// a RichTextBox.
        /// </summary>
        public static readonly DependencyProperty RtfDocumentProperty =
          DependencyProperty.RegisterAttached(
          "RtfDocument",
          typeof(RtfDocument),
          typeof(RichTextBoxHelper),
          new PropertyMetadata(
            default(RtfDocument),
            new PropertyChangedCallback(OnChanged)));

        public static RtfDocument GetRtfDocument(DependencyObject obj)
        {
            return (RtfDocument)obj.GetValue(RtfDocumentProperty);
        }

        public static void SetRtfDocument(DependencyObject obj, RtfDocument value)
        {
            obj.SetValue(RtfDocumentProperty, value);
        }

        private static void OnChanged(DependencyObject d,
          DependencyPropertyChangedEventArgs e)
        {
            // Pack URI to the font inside the application's resources; the part after '#' names
            // the family.
            string fontUri = @"pack://application:,,,/Resources/#Material Design Icons";

            var richTextBox = d as RichTextBox;
            if (richTextBox != null)
            {
                var document = e.NewValue as RtfDocument;
                // Setting null leaves the previously shown document in place.
                if (document != null)
                {
                    var document2 = document.CreateFlowDocument();
                    TextRange range = new TextRange(document2.ContentStart, document2.ContentEnd);

                    // Font family and size are applied to the whole range, replacing whatever the
                    // RTF specified.
                    range.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(new Uri(fontUri), "Material Design Icons"));
                    range.ApplyPropertyValue(TextElement.FontSizeProperty, 14d);

                    richTextBox.Document = document2;
                }
            }
        }
    }

    /// <summary>
    /// Document for <c>RtfTextHelper</c>
    /// </summary>
    public class RtfDocument
    {
        /// <summary>
        /// Raw RTF bytes; each CreateFlowDocument call parses them anew into a separate document.
        /// </summary>
        private byte[] _content;

        public RtfDocument(Stream stream)
        {
            // Reads Length bytes from the stream's current position; the stream must support
            // Length, and disposing the reader closes the stream as well.
            using (var reader = new BinaryReader(stream))
            {
                _content = reader.ReadBytes((int)stream.Length);
            }
        }

        public RtfDocument(byte[] content)
        {
            _content = content;
        }

        public FlowDocument CreateFlowDocument()
        {
            var document = new FlowDocument();
            TextRange range = new TextRange(document.ContentStart, document.ContentEnd);

            using (var stream = new MemoryStream(_content))
            {
                // Parses the bytes as RTF into the empty document through its full text range.
                range.Load(stream, DataFormats.Rtf);
            }
            return document;
        }
    }
}
