using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;

using System.IO;

namespace TlbImporter
{
    /// <summary>
    /// TlbImport - This class invokes TypeLibConverter to convert the
    /// RtComTestServer.dll type library to the .Net DLL TMSCOMSERVERLib.dll.
    /// </summary>
    public class TlbImport
    {
        /// <summary>
        /// String representation of the assembly version
        /// </summary>        
        // Update when Product Version is changed
        private const string AssemblyVersion = "1.0.0.0";
	
        private const string AssemblyName = "TMSCOMSERVERLib.dll";
		private const string RtComTestServerName = "RtComTestServer.dll"; 

        enum RegKind
        {
            RegKind_Default = 0,
            RegKind_Register = 1,
            RegKind_None = 2
        }

        // Public key created for signing the assembly (placeholder)
        static private byte[] PublicKey = new byte[] {
            0x00
        };

        
        [DllImport("oleaut32.dll", CharSet=CharSet.Unicode, PreserveSig = false)]
        static extern private void LoadTypeLibEx(String strTypeLibName, RegKind regKind, 
                           [MarshalAs(UnmanagedType.Interface)]out Object typeLib);

        /// <summary>
        /// Converts COM Library to .Net assembly
        /// </summary>
        /// <param name="COMLibrary">COM Library to be converted, along with path</param>
        /// <param name="TargetAssemblyFileName">Converted AssemblyName</param>
        /// <param name="Version">Assembly Version</param>        
        /// <returns>-1: Failure; 0: Success</returns>
        public static int CreateCOMWrapper(String COMLibrary, String TargetAssemblyFileName,
            String Version)
        {
            // 1. Load type library into memory
            Object typeLibObj;
            // PreserveSig is false, so a failing HRESULT is thrown as an exception rather than
            // leaving typeLibObj null. RegKind_None loads the library without registering it.
            LoadTypeLibEx(COMLibrary, RegKind.RegKind_None, out typeLibObj);

            if (null == typeLibObj)
            {
                Trace.WriteLine("LoadTypeLibEx failed." +
                    "Could not find " + COMLibrary + " in your computer.");
                return -1;
            }
            
            // 2. Load strong name key pair for signing the assembly
            StrongNameKeyPair signingKeyPair = null;
			string commandLine=Environment.CommandLine;
			// Environment.CommandLine may wrap the executable path in quotes; stripping them lets
			// the last backslash mark the tool's own folder, which holds KeyPair.snk.
			commandLine=commandLine.Trim(new char[]{'"'});
			commandLine=commandLine.TrimEnd(new char[]{'"'});
			string sDir;
			// With no backslash, the key file and the output assembly are both resolved against
			// the current directory, and sDir stays empty.
			if(commandLine.LastIndexOf("\\")>0)
			{				
				sDir = commandLine.Substring(0, commandLine.LastIndexOf("\\"));
				commandLine = sDir +"\\KeyPair.snk";
			}
			else
			{
				commandLine="KeyPair.snk";
				sDir="";
			}
            // File.Open throws if KeyPair.snk is missing, so the null check below is never reached
            // with a null pair.
            using (FileStream keyPairFile = File.Open(commandLine,FileMode.Open,FileAccess.Read))
                signingKeyPair = new StrongNameKeyPair(keyPairFile);
            if (null == signingKeyPair)
            {
                Trace.WriteLine("Failed to load KeyPair.snk");
                return 0;
            }
            
            // 3. Convert typelib to assembly
            TypeLibConverter typeLibConverter = new TypeLibConverter();
            // Event handler that receives type conversion events
            ConversionEventHandler eventHandler = new ConversionEventHandler();
            string actualTarget=sDir;
			if(actualTarget.Length>0)
			{
				actualTarget+="\\";
			}
			actualTarget+=TargetAssemblyFileName;
			Version _assemblyVersion=new Version(Version);
			// PrimaryInteropAssembly output must be signed, which is why the key pair is passed
			// with the public key.
			AssemblyBuilder asmBuilder = typeLibConverter.ConvertTypeLibToAssembly(typeLibObj,
                                                 actualTarget,
                                                 TypeLibImporterFlags.PrimaryInteropAssembly,
                                                 eventHandler, PublicKey, signingKeyPair,
                                                  null/*assemblyname*/, _assemblyVersion);

            // 4. Save the .Net Assembly
            try
            {
                // Save takes a bare file name, and the builder resolves it against the directory
                // given in actualTarget above.
                asmBuilder.Save(TargetAssemblyFileName);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to create COM Wrapper for " + COMLibrary + " \nException :" 
                     + e.Message);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Main.
        /// </summary>
        /// <param name="args">Execution Arguments</param>
        public static void Main(string[] args)
        {
            string rthome = Environment.GetEnvironmentVariable("RATL_RTHOME");
            // Without this variable the server DLL cannot be located, so no conversion is
            // attempted.
            if(rthome==null)
            {
                Trace.WriteLine("Failed to find RATL_RTHOME is Rational TestManager installed on this machine?");
                return;			
            }
			string glanceServerPath = Path.Combine(rthome,RtComTestServerName);
            CreateCOMWrapper(glanceServerPath, AssemblyName, AssemblyVersion);
        }
    }

    /// <summary>
    /// Receives type library conversion events.
    /// </summary>
    public class ConversionEventHandler : ITypeLibImporterNotifySink
    {

        #region ITypeLibImporterNotifySink Members

        public void ReportEvent(ImporterEventKind eventKind, int eventCode, string eventMsg)
        {
            // Conversion events are ignored.
            return;
        }

        public System.Reflection.Assembly ResolveRef(object typeLib)
        {
            // A null return leaves references to other type libraries unresolved by this handler.
            return (null);
        }

        #endregion
    }

}
