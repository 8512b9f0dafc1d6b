using System;
using System.IO;
using System.Text;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// Un valore condiviso tra processi sotto un nome (es. Global\PDS_LOGGED_USERID), come un file
    /// mappato in memoria con nome di Windows di al più size byte. I file mappati con nome non ci
    /// sono su Mono/Linux: il valore si tiene in un file della cartella temporanea chiamato come il
    /// nome (PDS.MMF\Global_PDS_LOGGED_USERID), che resta dopo il Dispose finché non si riscrive.
    /// </summary>
    public class MMF : IDisposable
    {
        private readonly string _file;
        private readonly int _size;

        public MMF(string name, int size)
        {
            string safe = name;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(c, '_');
            }
            _file = Path.Combine(Path.GetTempPath(), "PDS.MMF", safe.Replace('\\', '_'));
            _size = size;
        }

        /// <summary>Pubblica il valore (UTF-8) sotto il nome.</summary>
        public void CreaFileMappatoInMemoria(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (data.Length > _size)
            {
                throw new ArgumentException(string.Format("Il valore ({0} byte) supera la dimensione del file mappato ({1} byte)", data.Length, _size));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            string tmp = _file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(tmp, data);
            if (File.Exists(_file))
            {
                File.Replace(tmp, _file, null);
            }
            else
            {
                File.Move(tmp, _file);
            }
        }

        /// <summary>Il valore pubblicato sotto il nome, o null se nessuno lo ha pubblicato.</summary>
        public string LeggiFileMappatoInMemoria()
        {
            return File.Exists(_file) ? Encoding.UTF8.GetString(File.ReadAllBytes(_file)) : null;
        }

        public void Dispose()
        {
        }
    }
}
