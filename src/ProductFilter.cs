/*
 * Pairs a filter name, set once through the constructor, with a checked flag.
 */
namespace DeliveryMobile
{
    public class ProductFilter
    {
        public bool IsChecked { get; set; }
        public string Name { get; set; }

        public ProductFilter(string name)
        {
            Name = name;
        }
    }
}
