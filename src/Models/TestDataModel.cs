/*
 * Test record for one serial number: start time, duration, result, station and ticket, plus a list
 * of item details that starts empty rather than null.
 */
using System.Collections.Generic;

namespace SyneZo.ConnServices.Models
{
    public class TestDataModel
    {
        public string serial_number { get; set; }
        public string start_time { get; set; }
        public int test_time { get; set; }
        public string test_result { get; set; }
        public string station_number { get; set; }
        public string ticket_number { get; set; }
        public List<DataDetail> test_detail { get; set; } = new List<DataDetail>();
    }
}
