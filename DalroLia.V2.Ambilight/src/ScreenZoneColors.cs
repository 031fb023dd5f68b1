/*
 * Carries six sampled colors, three per screen side from top to bottom, set once in the
 * constructor because all setters are private. ForBridgeSegment maps numbered segments onto these
 * fields. The engine reads segments 1 to 6 in index order, so its indexes 0 to 2 hold the right
 * side and 3 to 5 the left.
 */
using System.Drawing;



namespace DalroLia.V2.Ambilight {

    internal sealed class ScreenZoneColors {

        public ScreenZoneColors(Color leftTop, Color leftMiddle, Color leftBottom, Color rightTop, Color rightMiddle, Color rightBottom) {

            LeftTop = leftTop;

            LeftMiddle = leftMiddle;

            LeftBottom = leftBottom;

            RightTop = rightTop;

            RightMiddle = rightMiddle;

            RightBottom = rightBottom;

        }



        public Color LeftTop { get; private set; }

        public Color LeftMiddle { get; private set; }

        public Color LeftBottom { get; private set; }

        public Color RightTop { get; private set; }

        public Color RightMiddle { get; private set; }

        public Color RightBottom { get; private set; }



        /// <summary>
        /// Segments 1 to 3 return the right side and 4 to 6 the left side, top first; any other
        /// number returns black.
        /// </summary>
        public Color ForBridgeSegment(int segment) {

            switch (segment) {

                case 1: return RightTop;

                case 2: return RightMiddle;

                case 3: return RightBottom;

                case 4: return LeftTop;

                case 5: return LeftMiddle;

                case 6: return LeftBottom;

                default: return Color.Black;

            }

        }

    }

}
