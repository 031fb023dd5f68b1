/*
 * Holds one color per screen side, fixed at construction because the setters are private.
 */
using System.Drawing;



namespace DalroLia.V2.Ambilight {

    internal sealed class ScreenSideColors {

        public ScreenSideColors(Color left, Color right) {

            Left = left;

            Right = right;

        }



        public Color Left { get; private set; }

        public Color Right { get; private set; }

    }

}
