/*
 * Plain column description: header, binding, search field, width, format, and Visible defaulting
 * to true.
 */
namespace ZenriDex
{
    public class GridColumnDef
    {
        public string Header { get; set; }
        public string Binding { get; set; }
        public string SearchField { get; set; }
        public double Width { get; set; }
        public string Format { get; set; }
        public bool Visible { get; set; } = true;
    }
}
