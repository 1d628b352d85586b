/*
 * One entry of a recently used file list, holding a Name, a FileName, an automatic reload flag and
 * a MenuItem. Equals treats two entries as equal when their Name strings match.
 */
using System;
using System.Windows.Forms;

namespace Raven.DorsaTro
{
    sealed internal class MruObject
    {
        public MruObject()
        {
        }

        public override bool Equals(object compare)
        {
            MruObject c = compare as MruObject;

            if (c != null)
            {
                return Name.Equals(c.Name);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string FileName = String.Empty;
        public bool IsAutoReload = true;
        public MenuItem Menu = null;
        public string Name = string.Empty;
    }
}
