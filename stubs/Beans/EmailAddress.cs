// Stand-in for the maker's Beans library: an e-mail address and its check.
using System.Net.Mail;

namespace Beans
{
    public class EmailAddress
    {
        public EmailAddress(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        /// <summary>Vero se l'indirizzo è un solo indirizzo ben formato (nome@dominio).</summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Address))
                {
                    return false;
                }
                try
                {
                    MailAddress m = new MailAddress(Address.Trim());
                    return m.Address == Address.Trim() && m.Host.Contains(".");
                }
                catch (System.FormatException)
                {
                    return false;
                }
            }
        }
    }
}
