/*
 * Exposes the static Program.Mock flag through the IProgram interface.
 */
using garretec.log;

namespace primary_service.Internal.Proxy;

public class Program : IProgram
{
  public bool Mock => primary_service.Program.Mock;
}
