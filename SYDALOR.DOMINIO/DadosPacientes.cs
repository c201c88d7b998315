/*
 * Wraps one Paciente, serialized as a Paciente child element.
 */
using System;
using System.Xml.Serialization;

namespace SYDALOR
{
  [Serializable]
  public class DadosPacientes
  {
    public Paciente Paciente { get; set; }
  }
}
