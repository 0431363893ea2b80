/*
 * One tested item within a test record: number, item name, time, standard, lower and upper limits,
 * unit, value, description and result. The limits and value are strings, while the number and time
 * are integers.
 */
namespace SyneZo.ConnServices.Models
{
    public class DataDetail
    {
        public int test_number { get; set; }
        public string test_item { get; set; }
        public int test_time { get; set; }
        public string standard_limit { get; set; }
        public string lower_limit { get; set; }
        public string upper_limit { get; set; }
        public string value_unit { get; set; }
        public string test_value { get; set; }
        public string value_description { get; set; }
        public string test_result { get; set; }
    }
}
