// Stand-in for a reference calibrator the phone reaches by Bluetooth (the TEGAM the Calibrator page
// connects, with IsTegam set): a plain simulated calibrator with its name and address, that answers
// the two requests the app sends it with its model and its serial number.
namespace Host
{
    public class Calibrator
    {
        public static readonly Calibrator Tegam = new Calibrator("TEGAM 920A", "02:54:45:47:41:01", "920A", "T920-01234");

        public Calibrator(string name, string address, string model, string serialNumber)
        {
            Name = name;
            Address = address;
            Model = model;
            SerialNumber = serialNumber;
        }

        public string Name { get; }
        public string Address { get; }
        public string Model { get; }
        public string SerialNumber { get; }

        /// <summary>
        /// The answer to "GetTegamModel" or "GetTegamSN"; null to anything else
        /// </summary>
        public string Answer(string request)
        {
            switch (request)
            {
                case "GetTegamModel":
                    return Model;
                case "GetTegamSN":
                    return SerialNumber;
                default:
                    return null;
            }
        }
    }
}
