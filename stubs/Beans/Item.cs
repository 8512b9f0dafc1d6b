// Stand-in for the maker's Beans library: a text/value pair shown in a combo box.
namespace Beans
{
    public class Item
    {
        public Item(string text, string value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; private set; }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
