/*
 * Tags a curve item as a Segment or a Label together with an integer index.
 */
using System;

namespace BranoRa {
    public class CurveItemReference {
        public enum Type { Segment, Label };
        public Type type;
        public int index;
    }
}
