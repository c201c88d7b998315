/*
 * Patient record holding only a name string.
 */
using System;

namespace SYDALOR
{
  [Serializable]
  public class Paciente
  {
    public string Nome { get; set; }
  }
}
