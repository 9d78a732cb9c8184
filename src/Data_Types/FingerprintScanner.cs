/*
 * Plain holder for a reader's serial, manufacturer and ID strings, filled from the native reader
 * record when an event arrives and exposed to event handlers.
 */
namespace RenneMex.Data_Types
{
    public class FingerprintScanner
    {
        public string Serial
        {
            get;
            set;
        }
        public string Manufacturer
        {
            get;
            set;
        }
        public string ReaderId
        {
            get;
            set;
        }
        public FingerprintScanner(string serial, string manufacturer, string readerId)
        {
            this.Serial = serial;
            this.Manufacturer = manufacturer;
            this.ReaderId = readerId;
        }
    }
}
