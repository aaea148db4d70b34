/*
 * Reads each PastaDestino element of an XML file into one instance holding its Pasta child text;
 * CopiarArquivo uses these as destination subfolders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Collections;

namespace Beltaro.NewServicePack.Classes
{
    public class clsPastaDestino
    {
        public string Pasta { get; set; }

        public static IEnumerable<clsPastaDestino> GetPastaDestino(string strArquivoServicePack)
        {
            return from sp in XDocument.Load(strArquivoServicePack).Descendants("PastaDestino")

                   select new clsPastaDestino
                   {
                       // An element without a Pasta child throws NullReferenceException when
                       // enumerated.
                       Pasta = sp.Element("Pasta").Value,
                   };
        }
    }
}
