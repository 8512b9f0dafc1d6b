// Stand-in for the maker's MilleBridge library: the users of Millewin (table utenti) seen as IUser.
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using MilleBridge.Adapter.Interface;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Ogni lettura apre e chiude la sua connessione: molti chiamanti creano l'adattatore per una
    /// sola chiamata senza chiuderlo.
    /// </summary>
    public class UserAdapter : IUserAdapter<IUser>, IDisposable
    {
        private readonly DBConnectionParams _connectionParams;

        public UserAdapter(DBConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        public List<IUser> GetList()
        {
            return Users(null).Cast<IUser>().ToList();
        }

        /// <summary>L'utente con quel codice fiscale, o null.</summary>
        public IUser GetUserFromCF(string codiceFiscale)
        {
            return Users("upper(codice_fiscale) = upper(@cf)", "cf", codiceFiscale).FirstOrDefault();
        }

        /// <summary>L'utente con quell'IdStr, o null.</summary>
        public IUser GetUserFromId(string idStr)
        {
            return Users("id = @id", "id", idStr).FirstOrDefault();
        }

        private List<User> Users(string where, params object[] nameValues)
        {
            using (var db = new MilleDb(_connectionParams))
            {
                return db.Users(where, nameValues);
            }
        }

        /// <summary>Nessuna connessione resta aperta tra una lettura e l'altra.</summary>
        public void Dispose()
        {
        }
    }
}
