// Stand-in for System.Runtime.InteropServices.TypeLibConverter, which Mono leaves unimplemented.
// It defines the signed dynamic assembly that the conversion saves, and imports no types.
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace System.Runtime.InteropServices
{
    public sealed class TypeLibConverter
    {
        public AssemblyBuilder ConvertTypeLibToAssembly(object typeLib, string asmFileName,
            TypeLibImporterFlags flags, ITypeLibImporterNotifySink notifySink, byte[] publicKey,
            StrongNameKeyPair keyPair, string asmNamespace, Version asmVersion)
        {
            string fileName = Path.GetFileName(asmFileName);
            AssemblyName name = new AssemblyName(Path.GetFileNameWithoutExtension(asmFileName));
            name.Version = asmVersion;
            name.KeyPair = keyPair;
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name,
                AssemblyBuilderAccess.Save, Path.GetDirectoryName(Path.GetFullPath(asmFileName)));
            builder.DefineDynamicModule(fileName, fileName);
            return builder;
        }
    }
}
