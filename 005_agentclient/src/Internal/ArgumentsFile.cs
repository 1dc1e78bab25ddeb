/*
 * Extends the package-creation arguments with an agent address and credentials; both credential
 * properties carry the Crypted and PrintMask attributes.
 */
using obdetia_model;
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace agent_client.Internal;

internal class ArgumentsFile : PackageCreateArgs
{
    public string AgentAddress { get; set; }

    [Crypted]
    [PrintMask]
    public string AgentUsername { get; set; }

    [Crypted]
    [PrintMask]
    public string AgentPassword { get; set; }
}
