/*
 * Lists the integer in the Versao child of each VersaoLiberada element of an XML file, one
 * instance per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Collections;

namespace Beltaro.NewServicePack.Classes
{
    public class clsVersaoLiberada
    {
        public int Versao { get; set; }

        public static IEnumerable<clsVersaoLiberada> GetVersaoLiberada(string strArquivoServicePack)
        {
            return from sp in XDocument.Load(strArquivoServicePack).Descendants("VersaoLiberada")

                   select new clsVersaoLiberada
                   {
                       // Non-numeric text throws FormatException while the result is enumerated.
                       Versao = Convert.ToInt32(sp.Element("Versao").Value),
                   };
        }
    }
}
