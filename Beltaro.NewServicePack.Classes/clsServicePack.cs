/*
 * Maps each Versao element of a service-pack XML file to an instance holding eight text fields
 * read from same-named child elements. The file is loaded when the method is called, but the
 * elements are read only as the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Collections;

namespace Beltaro.NewServicePack.Classes
{
    public class clsServicePack
    {
        public string SPCompleto { get; set; }

        public string VersaoSPCompleto { get; set; }

        public string SP { get; set; }

        public string VersaoSP { get; set; }

        public string VersaoSPMes { get; set; }

        public string VersaoSPAno { get; set; }

        public string BuildSP { get; set; }

        public string ParametroSP { get; set; }

        public static IEnumerable<clsServicePack> GetServicePack(string strArquivoServicePack)
        {
            return from sp in XDocument.Load(strArquivoServicePack).Descendants("Versao")

                   select new clsServicePack
                   {
                       // Every child is required: a missing one makes Element return null, and
                       // .Value then throws NullReferenceException for that item during
                       // enumeration. Values stay strings, and no numbers are parsed.
                       SPCompleto = sp.Element("SPCompleto").Value,
                       VersaoSPCompleto = sp.Element("VersaoSPCompleto").Value,
                       SP = sp.Element("SP").Value,
                       VersaoSP = sp.Element("VersaoSP").Value,
                       VersaoSPMes = sp.Element("VersaoSPMes").Value,
                       VersaoSPAno = sp.Element("VersaoSPAno").Value,
                       BuildSP = sp.Element("BuildSP").Value,
                       ParametroSP = sp.Element("ParametroSP").Value,
                   };
        }
    }
}
