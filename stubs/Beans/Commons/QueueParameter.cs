// Stand-in for the maker's Beans library: one named parameter of a queue row's extended data.
namespace Beans.Commons
{
    public class QueueParameter
    {
        public QueueParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
