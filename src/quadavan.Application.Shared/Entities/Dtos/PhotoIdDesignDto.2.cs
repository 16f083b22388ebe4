/*
 * Photo ID card layout: a department's front and back designs, each with its own orientation and
 * its own list of positioned elements. Each element carries a size, rotation, transparency, text,
 * font, image data or a custom field id.
 */
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;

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
        /// A plain int, so an element always carries a value here, 0 if none was sent.
        /// </summary>
        public int CustomFieldId { get; set; }
        public int Rotation { get; set; }
        public int Transparency { get; set; }
        public string BlobImage { get; set; }
        public string PreviewValue { get; set; }
    }

    public class CardDesign
    {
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
