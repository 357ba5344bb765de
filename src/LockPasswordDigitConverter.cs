/*
 * Supplies fixed integer option lists to the ComboBoxIntConverter base: the first converter passes
 * 1 through 4, and the other two each pass 5 then 0.
 */
using DataTracCommon;

namespace DataTrac
{
    public class LockPasswordDigitConverter : ComboBoxIntConverter
    {
        public LockPasswordDigitConverter() : base (new int[] { 1, 2, 3, 4 })
        {
        }
    }

    public class DimTimeConverter : ComboBoxIntConverter
    {
        public DimTimeConverter() : base(new int[] { 5, 0 })
        {
        }
    }

    public class LockTimeConverter : ComboBoxIntConverter
    {
        public LockTimeConverter() : base(new int[] { 5, 0 })
        {
        }
    }
}
