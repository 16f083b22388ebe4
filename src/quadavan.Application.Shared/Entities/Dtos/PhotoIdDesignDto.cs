/*
 * Describes the photo ID card design of a department. The card has a front and a back, each with
 * an orientation and a list of placed elements. Each element has a type, position, size, rotation
 * and transparency, plus text and font, a custom field id or an image stored as a string.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CardElement
    {
        public ElementType ElementType { get; set; }

        public int PosX { get; set; }
        public int PosY { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Text { get; set; }
        public string Font { get; set; }
        /// <summary>
        /// This is a plain int, so it is 0 when the element is not tied to a custom field.
        /// </summary>
        public int CustomFieldId { get; set; }
        public int Rotation { get; set; }
        public int Transparency { get; set; }
        public string BlobImage { get; set; }
        public string PreviewValue { get; set; }
    }

    public class CardDesign
    {
        /// <summary>
        /// Each side sets its own orientation, so the front and back can differ.
        /// </summary>
        public bool IsPortrait { get; set; }
        public IList<CardElement> CardElements { get; set; }
    }

    public class PhotoIdDesignDto
    {
        public int DepartmentId { get; set; }
        public CardDesign FrontCard { get; set; }
        public CardDesign BackCard { get; set; }
    }
}
