/*
 * Turns a text colour value into a Teigha OdCmColor by testing the string in a fixed order. An
 * empty string or "foreground" gives the foreground method, and text with commas gives an explicit
 * RGB colour. "bylayer" or anything starting with "same" gives by-layer, and "byblock" gives
 * by-block. An unsigned integer sets a colour index, and any other text falls back to by-layer.
 */
using System;
using System.Linq;
using Teigha.Core;
using Teigha.TD;

namespace AldaVio.ODA
{
    public class ColorHelperODA
    {
        public static Teigha.TD.OdCmColor FromStringOrInt(string s)
        {
            Teigha.TD.OdCmColor rC = new Teigha.TD.OdCmColor();
            if (string.IsNullOrEmpty(s))
            {
                rC.setColorMethod(Teigha.Core.OdCmEntityColor.Items_ColorMethod.kForeground);
                return rC;
            }
            if (s.Contains(","))
            {
                // Parentheses are stripped first, so "(10,20,30)" yields red 10, green 20, blue
                // 30; Convert.ToByte throws on a part above 255 or not numeric, and fewer than
                // three parts throws an index error.
                string[] rgb = s.Replace("(", "").Replace(")", "").Split(new char[] { ',' });
                rC.setColorMethod(Teigha.Core.OdCmEntityColor.Items_ColorMethod.kByColor);
                rC.setRed(Convert.ToByte(rgb[0]));
                rC.setGreen(Convert.ToByte(rgb[1]));
                rC.setBlue(Convert.ToByte(rgb[2]));
                return rC;

            }
            // The comma test runs first, so "same,1,2" is read as RGB, not by-layer.
            if(s.ToLower() == "bylayer" || s.ToLower().StartsWith("same"))
            {
                rC.setColorMethod(Teigha.Core.OdCmEntityColor.Items_ColorMethod.kByLayer);
                return rC;
            }
            if (s.ToLower() == "byblock")
            {
                rC.setColorMethod(Teigha.Core.OdCmEntityColor.Items_ColorMethod.kByBlock);
                return rC;
            }
            if (s.ToLower() == "foreground")
            {
                rC.setColorMethod(Teigha.Core.OdCmEntityColor.Items_ColorMethod.kForeground);
                return rC;
            }
            UInt16 i = 0;
            if (UInt16.TryParse(s, out i))
            {
                // The parsed number is shifted up by one before use, so "6" sets index 7 and "255"
                // becomes 256 and is capped back to 255; negative text fails TryParse and ends as
                // by-layer.
                i++;
                if (i > 255)
                    i = 255;
                rC.setColorIndex(i);
                return rC;

            }
            //Likely not a valid color title
            rC.setColorMethod(Teigha.Core.OdCmEntityColor.Items_ColorMethod.kByLayer);
            return rC;
        }

    }
}
