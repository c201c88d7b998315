/*
 * Reply-side patient list: repeated Paciente elements in the reply namespace, each read into
 * PacienteResponse, which holds only a name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "DadosPacientes", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class DadosPacientesResponse
  {
    [XmlElement(ElementName = "Paciente", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public List<PacienteResponse> Paciente { get; set; }
  }
}
