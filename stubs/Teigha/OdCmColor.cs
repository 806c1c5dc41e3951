// Stand-in for the ODA drawings SDK (OdCmColor in Teigha.TD), written from the calls that src/
// makes. ToString gives the colour as the text that LAYER records of the drawing files keep.
using Teigha.Core;

namespace Teigha.TD
{
    public class OdCmColor
    {
        private OdCmEntityColor.Items_ColorMethod method;
        private byte red, green, blue;
        private ushort index;

        public void setColorMethod(OdCmEntityColor.Items_ColorMethod colorMethod)
        {
            method = colorMethod;
        }

        public void setRed(byte value)
        {
            red = value;
        }

        public void setGreen(byte value)
        {
            green = value;
        }

        public void setBlue(byte value)
        {
            blue = value;
        }

        public void setColorIndex(ushort colorIndex)
        {
            method = OdCmEntityColor.Items_ColorMethod.kByColorIndex;
            index = colorIndex;
        }

        public override string ToString()
        {
            switch (method)
            {
                case OdCmEntityColor.Items_ColorMethod.kByColor:
                    return string.Format("{0},{1},{2}", red, green, blue);
                case OdCmEntityColor.Items_ColorMethod.kByColorIndex:
                    return index.ToString();
                default:
                    return method.ToString().Substring(1);
            }
        }
    }
}
