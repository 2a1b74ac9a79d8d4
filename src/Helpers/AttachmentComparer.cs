/*
 * Provides an equality comparer for email attachments, a container that pairs a CID image's type,
 * ID and data with optional XML node and attributes, and an Avalonia attached property that lets
 * any control carry an overlay control.
 */
using System.Xml;
using Aspose.Email;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace VelleRen.Helpers
{
    public class AttachmentComparer : IEqualityComparer<Attachment>
    {
        /// <summary>
        /// Two attachments match when name, content type, content ID and stream length agree, so
        /// same-sized streams with different bytes still count as equal.
        /// </summary>
        public bool Equals(Attachment? x, Attachment? y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x is null || y is null)
                return false;

            return string.Equals(x.Name, y.Name)
                && Equals(x.ContentType, y.ContentType)
                && string.Equals(x.ContentId, y.ContentId)
                && Equals(x.ContentStream.Length, y.ContentStream.Length);
        }

        /// <summary>
        /// The hash combines name, media type and content ID; stream length is left out, so hash
        /// collisions are settled by Equals.
        /// </summary>
        public int GetHashCode(Attachment obj)
        {
            if (obj is null)
                return 0;

            return string.GetHashCode(obj.Name.AsSpan())
                ^ string.GetHashCode(obj.ContentType.MediaType.AsSpan())
                ^ string.GetHashCode(obj.ContentId.AsSpan());
        }
    }

    internal class NotesCIDImage
    {
        public string Type { get; set; }
        public string CID { get; set; }
        public string Image { get; set; }
        public XmlNode XmlNode { get; set; }

        public XmlAttributeCollection Attributes { get; set; }

        /// <summary>
        /// The XML node and attribute collection are optional and stay null when omitted.
        /// </summary>
        public NotesCIDImage(string type, string cid, string image, XmlNode node = null, XmlAttributeCollection xmlAttributes = null)
        {
            Type = type;
            CID = cid;
            Image = image;
            XmlNode = node;
            Attributes = xmlAttributes;
        }
    }

    public class OverlayHelper
    {
        /// <summary>
        /// The property defaults to null, is not inherited by child controls, and binds one-way by
        /// default.
        /// </summary>
        public static readonly AttachedProperty<Control> OverlayContentProperty =
            AvaloniaProperty.RegisterAttached<OverlayHelper, Control, Control>(
                "OverlayContent",
                default(Control),
                false,
                BindingMode.OneWay);

        public static void SetOverlayContent(Control element, Control value)
        {
            element.SetValue(OverlayContentProperty, value);
        }

        public static Control GetOverlayContent(Control element)
        {
            return element.GetValue(OverlayContentProperty);
        }
    }
}
