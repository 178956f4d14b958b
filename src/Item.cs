/*
 * Holds one item's public, mutable fields and their starting values, with no behavior of its own.
 */
using System;

namespace ZenteBex {
    internal class Item {
        public string Path;
        public Kind Kind;
        public int Added;
        public DateTime Modified;
        public int Pages = -1;
        public string State = "";
        public bool On = true;
    }
}
