/*
 * A plain model that holds one settable text value.
 */
namespace BRIRIRO.Models
{
    public class MyModel
    {
        public string Text { get; set; }
    }
}
