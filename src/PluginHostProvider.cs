/*
 * Keeps two static registries of plugin factories, one for queue plugins and one for batch
 * plugins, and fills them from plugin assemblies stored in the database. LoadPlugin asks
 * GetPluginAssemblyFromDatabase for one plugin's bytes, which are first checked by ReferenceLoader
 * inside a temporary AppDomain and only then loaded into the current domain. LoadPlugin then scans
 * the loaded types for the export attributes and one of four plugin interfaces, and swaps in a new
 * factory for the matching ID and instance. On the file side, GetPluginAssemblyFileNames lists
 * candidates in a Plugins folder, ImportPluginsFromFileToDB writes each one to the database
 * through MoveAssemblyToDataBase, and DeleteFiles removes them. FindQueuePluginFactory and
 * FindBatchPluginFactory read the registries with the same matching rule that LoadPlugin uses when
 * it replaces entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using LordeVan.XStream.Interfaces;
using log4net;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// Provides the Plugin Hosts.
   /// </summary>
   public static class PluginHostProvider
   {
      /// <summary>
      /// Stays null until QueuePluginFactories is first read; code should go through that property
      /// rather than this field.
      /// </summary>
      private static List<QueuePluginFactory> queuePluginFactories;

      /// <summary>
      /// Stays null until BatchPluginFactories is first read, like the queue list above.
      /// </summary>
      private static List<BatchPluginFactory> batchPluginFactories;

      #region "Public Properties"
      private static readonly ILog _log = LogManager.GetLogger(typeof(PluginHostProvider));
      /// <summary>
      /// Gets the log. The log.
      /// </summary>
      public static ILog Log
      {
         get { return PluginHostProvider._log; }
      }
      /// <summary>
      /// Gets the queue plugin factories.
      /// </summary>
      /// <value>The queue plugin factories.</value>
      public static List<QueuePluginFactory> QueuePluginFactories
      {
         get
         {
            // The list is created on first access, so callers never get null. The same list object
            // is returned afterwards, so anything a caller adds or removes through this property
            // changes the shared registry.
            if (queuePluginFactories == null)
            {
               queuePluginFactories = new List<QueuePluginFactory>();
            }

            return queuePluginFactories;
         }
      }
      /// <summary>
      /// Gets the batch plugin factories.
      /// </summary>
      /// <value>The batch plugin factories.</value>
      public static List<BatchPluginFactory> BatchPluginFactories
      {
         get
         {
            if (batchPluginFactories == null)
            {
               batchPluginFactories = new List<BatchPluginFactory>();
            }

            return batchPluginFactories;
         }
      }
      #endregion
      #region "Public Static Methods"
      /// <summary>
      /// Finds the queue plugin factory.
      /// </summary>
      /// <param name="pluginID">The plugin ID.</param>
      /// <returns></returns>
      public static QueuePluginFactory FindQueuePluginFactory(string pluginID)
      {
         // Returns the first factory whose PluginExportType equals pluginID, ignoring case, and
         // whose Instance is the current CxtbllAccess.Instance or null, so a null-instance factory
         // matches every instance. Find returns null when nothing matches. Because LoadPlugin
         // removes an old entry before appending the new one, at most one entry per ID and
         // instance is normally present.
         return PluginHostProvider.
            QueuePluginFactories.Find(p => p != null &&
               p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) &&
               (p.Instance == CxtbllAccess.Instance || p.Instance == null));
      }

      /// <summary>
      /// Finds the batch plugin factory.
      /// </summary>
      /// <param name="pluginID">The plugin ID.</param>
      /// <returns></returns>
      public static BatchPluginFactory FindBatchPluginFactory(string pluginID)
      {
         // Uses the same matching rule as FindQueuePluginFactory, applied to the batch list.
         return PluginHostProvider.
            BatchPluginFactories.Find(p => p != null &&
               p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) &&
               (p.Instance == CxtbllAccess.Instance || p.Instance == null));
      }

      /// <summary>
      /// Loads the plugin.
      /// </summary>
      internal static void LoadPlugin(string pluginID)
      {
         new CxtbllAccess();

         // A null result means there was no row, no binary, or the validation failed. In that case
         // nothing below runs and any factories already registered stay in place.
         PluginAssemblyHost pluginAssemblyHost = PluginHostProvider.GetPluginAssemblyFromDatabase(pluginID);

         if (pluginAssemblyHost != null && pluginAssemblyHost.PluginAssembly != null)
         {

            List<Type> types = new List<Type>();

            // If GetTypes throws, AddRange never runs and types stays empty. The failure is
            // logged, and this call then registers no factory at all.
            try
            {
               types.AddRange(pluginAssemblyHost.PluginAssembly.GetTypes());
            }
            catch (ReflectionTypeLoadException exe)
            {
               // Only the first loader exception's message and inner exception are logged. Any
               // others in LoaderExceptions are not written out.
               Log.Error(exe.LoaderExceptions[0].Message, exe.LoaderExceptions[0].InnerException);
            }
            catch (Exception exeOther)
            {
               Log.Error("Error evaluating queue plugin assembly " + pluginAssemblyHost.PluginAssembly.FullName, exeOther);
            }

            // Queue types are selected by ExportTypeAttribute. The ID check below uses
            // PluginExportType instead, which the PluginFactory constructor reads from
            // PluginExportTypeAttribute.
            List<Type> queueExportPlugins = types.FindAll(
             t =>
             {
                var Interfaces = new List<Type>(t.GetInterfaces());

                // Do the same for the Plugin Export Type
                var attributes = t.GetCustomAttributes(typeof(ExportTypeAttribute), true);

                return (attributes != null && attributes.Length > 0 && Interfaces.Contains(typeof(IXExportQueuePlugin)));
             });

            QueuePluginFactory queueFactory;
            foreach (Type queueExportPlugin in queueExportPlugins)
            {
               // Every candidate gets a factory stamped with the current instance, the row's
               // UpdatedWhen and the interface it was found through. Candidates whose ID does not
               // match are built and then dropped.
               queueFactory = new QueuePluginFactory(queueExportPlugin, CxtbllAccess.Instance, pluginAssemblyHost.UpdatedWhen, typeof(IXExportQueuePlugin));

               // Only types whose PluginExportType equals pluginID, ignoring case, are registered.
               // Other plugins in the same assembly are ignored by this call.
               if (queueFactory.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
               {
                  // The lookup matches FindQueuePluginFactory, so a null-instance entry is also
                  // replaced. For example, with [A: ID "X", Instance null] in the list, loading
                  // "x" for instance "I1" removes A and appends a factory with Instance "I1". If
                  // nothing matches, Remove(null) changes nothing and the new factory is simply
                  // appended. When several types share the ID, each one replaces the one before
                  // it, so the last type wins.
                  var existing = PluginHostProvider.QueuePluginFactories.Find(p => p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) && (p.Instance == CxtbllAccess.Instance || p.Instance == null));
                  PluginHostProvider.QueuePluginFactories.Remove(existing);
                  PluginHostProvider.QueuePluginFactories.Add(queueFactory);

               }
            }



            // IXStreamQueuePlugin types go into the same list under the same filter. The lookup at
            // 434 ignores Interface, so a match here replaces a factory that the loop above added
            // for the same ID.
            var xStreamQueuePlugIns = types.FindAll(
             t =>
             {
                var Interfaces = new List<Type>(t.GetInterfaces());

                // Do the same for the Plugin Export Type
                var attributes = t.GetCustomAttributes(typeof(ExportTypeAttribute), true);

                return (attributes != null && attributes.Length > 0 && Interfaces.Contains(typeof(IXStreamQueuePlugin)));
             });

            QueuePluginFactory xStreamQueueFactory;
            foreach (Type exportPlugin in xStreamQueuePlugIns)
            {
               xStreamQueueFactory = new QueuePluginFactory(exportPlugin, CxtbllAccess.Instance, pluginAssemblyHost.UpdatedWhen, typeof(IXStreamQueuePlugin));

               if (xStreamQueueFactory.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
               {
                  // Same replace-then-append step as at 407.
                  var existing = PluginHostProvider.QueuePluginFactories.Find(p => p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) && (p.Instance == CxtbllAccess.Instance || p.Instance == null));
                  PluginHostProvider.QueuePluginFactories.Remove(existing);
                  PluginHostProvider.QueuePluginFactories.Add(xStreamQueueFactory);

               }
            }

            // Batch types are filtered on PluginExportTypeAttribute, not on ExportTypeAttribute as
            // the queue filters are.
            var batchExportPlugIns = types.FindAll(
            t =>
            {
               var Interfaces = new List<Type>(t.GetInterfaces());

               // Do the same for the Plugin Export Type
               var attributes = t.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);

               return (attributes != null && attributes.Length > 0 && Interfaces.Contains(typeof(IXExportAllPlugin)));
            });

            BatchPluginFactory plugInBatchFactory;
            foreach (Type exportPlugin in batchExportPlugIns)
            {
               plugInBatchFactory = new BatchPluginFactory(exportPlugin, CxtbllAccess.Instance, pluginAssemblyHost.UpdatedWhen, typeof(IXExportAllPlugin));
               if (plugInBatchFactory.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
               {
                  // Same replace-then-append step as for queues, applied to the batch list.
                  var existing = PluginHostProvider.BatchPluginFactories.Find(p => p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) && (p.Instance == CxtbllAccess.Instance || p.Instance == null));
                  PluginHostProvider.BatchPluginFactories.Remove(existing);
                  PluginHostProvider.BatchPluginFactories.Add(plugInBatchFactory);

               }
            }

            // IXStreamBatchPlugin types share the batch list with IXExportAllPlugin types. Because
            // the lookup at 481 ignores the interface, a match here replaces a factory that the
            // previous loop added for the same ID.
            var batchXPlugIns = types.FindAll(
            t =>
            {
               var Interfaces = new List<Type>(t.GetInterfaces());

               // Do the same for the Plugin Export Type
               var attributes = t.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);

               return (attributes != null && attributes.Length > 0 && Interfaces.Contains(typeof(IXStreamBatchPlugin)));
            });

            foreach (Type exportPlugin in batchXPlugIns)
            {
               BatchPluginFactory xStreamBatchFactory = new BatchPluginFactory(exportPlugin, CxtbllAccess.Instance, pluginAssemblyHost.UpdatedWhen, typeof(IXStreamBatchPlugin));
               if (xStreamBatchFactory.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
               {
                  var existing = PluginHostProvider.BatchPluginFactories.Find(p => p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) && (p.Instance == CxtbllAccess.Instance || p.Instance == null));
                  PluginHostProvider.BatchPluginFactories.Remove(existing);
                  PluginHostProvider.BatchPluginFactories.Add(xStreamBatchFactory);

               }
            }
         }
      }
      #endregion


      /// <summary>
      /// Loads the plug in assemblies.
      /// </summary>
      /// <returns></returns>
      private static List<Assembly> LoadPlugInAssemblies()
      {
         // Start with those in db
         var pluginAssemblies = new List<Assembly>();
         // Always returns a list, which is empty when GetPluginAssembliesFromDatabase returns
         // null.
         var databaseAssemblies = PluginHostProvider.GetPluginAssembliesFromDatabase();
         if (databaseAssemblies != null)
         {
            pluginAssemblies.AddRange(databaseAssemblies);
         }

         return pluginAssemblies;
      }
      /// <summary>
      /// Moves the assembly to data base.
      /// </summary>
      /// <param name="filename">The filename.</param>
      private static void MoveAssemblyToDataBase(string filename)
      {
         // The whole file is read into memory because the same bytes are both loaded and stored in
         // the database.
         Byte[] assemblyByte = null;
         FileVersionInfo fileVersion = null;
         using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
         {
            using (BinaryReader binaryReader = new BinaryReader(fileStream))
            {
               FileInfo info = new FileInfo(filename);
               // This Win32 file version, not the assembly version, is what gets compared to and
               // stored as AssemblyVersion.
               fileVersion = FileVersionInfo.GetVersionInfo(filename);

               int length = (int)info.Length;
               assemblyByte = binaryReader.ReadBytes(length);
            }
         }

         // The bytes are loaded into the current AppDomain. GetTypes is not wrapped in a try here,
         // so a type load failure leaves this method and reaches ImportPluginsFromFileToDB, which
         // then skips the files after this one.
         Assembly file = Assembly.Load(assemblyByte);
         List<Type> types = new List<Type>();
         types.AddRange(file.GetTypes());

         string pluginID = null;

         // Each type with PluginExportTypeAttribute triggers its own lookup and write. An assembly
         // with two such types is therefore written twice, possibly under two IDs.
         foreach (Type type in types)
         {
            var attributes = type.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);
            if (attributes.Length > 0)
            {
               pluginID = ((PluginExportTypeAttribute)attributes[0]).Description;

               CxtbllAccess instance = new CxtbllAccess();

               // @IncludeAssembly is 0 here, whereas GetPluginAssemblyFromDatabase passes 1. Only
               // the AssemblyVersion and PKID columns are read below.
               List<Parameter> parameters = new List<Parameter>(){
                                   new Parameter("@PluginID", SqlDbType.VarChar, pluginID, 15),
                                   new Parameter("@IncludeAssembly", SqlDbType.Bit,0) };

               using (DataTable dataTable = instance.FetchSP("spXS_GetPlugin", parameters).Tables[0])
               {
                  if (dataTable != null && dataTable.Rows.Count > 0)
                  {
                     foreach (DataRow row in dataTable.Rows)
                     {
                        Version dbAssemblyVersion = null;

                        if (row["AssemblyVersion"] != null
                            && row["AssemblyVersion"].ToString().Split('.').Length == 4)
                        {
                           dbAssemblyVersion = new Version(row["AssemblyVersion"].ToString());
                        }
                        else
                        {
                           dbAssemblyVersion = new Version("1.0.0.0");
                        }

                        Version fileAssemblyVersion = new Version(fileVersion.FileVersion);

                        if (dbAssemblyVersion.CompareTo(fileAssemblyVersion) <= 0)
                        {
                           Int32 PKID;
                           // If PKID does not parse, TryParse leaves it at 0, and that 0 is what
                           // gets passed to the update.
                           Int32.TryParse(row["PKID"].ToString(), out PKID);

                           parameters = new List<Parameter>();
                           parameters.Add(new Parameter("@PKID", SqlDbType.Int, PKID));
                           parameters.Add(new Parameter("@PluginID", SqlDbType.VarChar, pluginID, 15));
                           parameters.Add(new Parameter("@AssemblyName", SqlDbType.VarChar, Path.GetFileName(filename), 150));
                           parameters.Add(new Parameter("@AssemblyBinary", SqlDbType.VarBinary, assemblyByte, -1));
                           parameters.Add(new Parameter("@AssemblyVersion", SqlDbType.VarChar, fileVersion.FileVersion, 100));
                           parameters.Add(new Parameter("@UpdatedBy", SqlDbType.VarChar, "X Stream", 50));
                           instance.FetchSP("spXS_UpdatePlugin", parameters);
                        }
                     }
                  }
                  else
                  {
                     // When no row exists for the ID, a new row is inserted with the same values,
                     // minus PKID.
                     parameters = new List<Parameter>();
                     parameters.Add(new Parameter("@PluginID", SqlDbType.VarChar, pluginID, 15));
                     parameters.Add(new Parameter("@AssemblyName", SqlDbType.VarChar, Path.GetFileName(filename), 150));
                     parameters.Add(new Parameter("@AssemblyBinary", SqlDbType.VarBinary, assemblyByte, -1));
                     parameters.Add(new Parameter("@AssemblyVersion", SqlDbType.VarChar, fileVersion.FileVersion, 100));
                     parameters.Add(new Parameter("@UpdatedBy", SqlDbType.VarChar, "X Stream", 50));
                     instance.FetchSP("spXS_InsertPlugin", parameters);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Gets the plugin assemblies from the plugins directory.
      /// </summary>
      /// <returns></returns>
      public static string[] GetPluginAssemblyFileNames()
      {
         // The result is null when the Plugins folder does not exist, and an empty array when the
         // folder exists but holds no matching files.
         List<string> filenames = null;

         string[] fileResult = null;

         // The folder is resolved against Environment.CurrentDirectory, so the result depends on
         // the process's working directory.
         DirectoryInfo info = new DirectoryInfo(Path.Combine(Environment.CurrentDirectory, "Plugins"));

         if (info.Exists)
         {
            List<FileInfo> fiList = new List<FileInfo>();
            fiList.AddRange(info.GetFiles("*.plugin"));
            fiList.AddRange(info.GetFiles("*.plugin.dll"));
            fiList.AddRange(info.GetFiles("*.plugin1024.dll"));

            // The broader *plugin*.dll pattern is used only when none of the three specific
            // patterns found a file.
            if (fiList.Count <= 0)
            {
               fiList.AddRange(info.GetFiles("*plugin*.dll"));
            }

            filenames = new List<string>();
            if (fiList != null && fiList.Count > 0)
            {
               foreach (FileInfo fileInfo in fiList)
               {
                  // Excludes only this exact name, and the comparison is case-sensitive.
                  if (!fileInfo.Name.Equals("XTranslatorPlugin.dll"))
                  {
                     filenames.Add(fileInfo.FullName);
                  }
               }
            }

            fileResult = filenames.ToArray();
         }

         return fileResult;
      }

      /// <summary>
      /// Imports the plugins from file to DB.
      /// </summary>
      /// <param name="filenames">The filenames.</param>
      public static void ImportPluginsFromFileToDB(string[] filenames)
      {
         // A null array is ignored. Files are imported in order, and an exception from one file
         // stops the rest.
         if (filenames != null)
         {
            foreach (string filename in filenames)
            {
               PluginHostProvider.MoveAssemblyToDataBase(filename);
            }
         }
      }

      /// <summary>
      /// Deletes the files.
      /// </summary>
      /// <param name="filenames">The filenames.</param>
      public static void DeleteFiles(string[] filenames)
      {
         if (filenames != null)
         {
            foreach (string filename in filenames)
            {
               // Files are deleted in array order. An exception stops the loop and leaves the
               // remaining files in place.
               File.Delete(filename);
            }
         }
      }

      /// <summary>
      /// Gets the Plugin Assembly for Specified PluginID.
      /// </summary>
      /// <param name="pluginID">The plugin ID.</param>
      /// <returns></returns>
      public static PluginAssemblyHost GetPluginAssemblyFromDatabase(string pluginID)
      {
         PluginAssemblyHost pluginAssemblyHost = null;
         CxtbllAccess instance = new CxtbllAccess();
         List<Parameter> parameters = new List<Parameter>(){
                                   new Parameter("PluginID", SqlDbType.VarChar, pluginID, 15),
                                   new Parameter("IncludeAssembly", SqlDbType.Bit,1) 
         
         };
         using (DataTable dataTable = instance.FetchSP("spXS_GetPlugin", parameters).Tables[0])
         {
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
               // Only the first returned row is used, even if several rows come back.
               DataRow row = dataTable.Rows[0];
               if (!row.IsNull("AssemblyBinary"))
               {
                  AppDomain domain = null;
                  try
                  {
                     byte[] binary = (byte[])row["AssemblyBinary"];
                     // Use a new AppDomain to avoid locking
                     AppDomainSetup appDomainSetup = new AppDomainSetup();
                     appDomainSetup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                     domain = AppDomain.CreateDomain(Guid.NewGuid().ToString(), null, appDomainSetup);
                     // ReferenceLoader is created in the temporary domain, and a proxy to it is
                     // returned. The byte array passed below is marshaled into that domain, so any
                     // assembly loaded during validation lives there.
                     var proxy = (ReferenceLoader)domain.CreateInstanceAndUnwrap(
                                          typeof(ReferenceLoader).Assembly.FullName,
                                          typeof(ReferenceLoader).FullName);
                     // An exception thrown by validation is not caught here or in LoadPlugin, so
                     // it reaches the caller after the domain is unloaded.
                     bool verifiedValid = proxy.isPluginValid(binary, pluginID);
                     // The finally unloads the domain, also when validation throws.
                     if (verifiedValid)
                     {
                        // Once the bytes are approved, they are loaded again into the current
                        // domain and remain there.
                        Assembly file = Assembly.Load(binary);
                        // This timestamp becomes LastUpdated on every factory that LoadPlugin
                        // builds from this assembly.
                        DateTime updatedWhen = (DateTime)row["UpdatedWhen"];
                        pluginAssemblyHost = new PluginAssemblyHost(file, updatedWhen);
                     }
                  }
                  finally
                  {
                     if (domain != null)
                        AppDomain.Unload(domain);
                  }
               }
            }
         }

         return pluginAssemblyHost;
      }

      /// <summary>
      /// Gets the plugin assemblies from database.
      /// </summary>
      /// <returns></returns>
      private static List<Assembly> GetPluginAssembliesFromDatabase()
      {
         // Returns null when no rows come back, and a list otherwise. A binary that fails to load
         // is written to the console and skipped, so the list can hold fewer assemblies than there
         // are rows.
         List<Assembly> assemblies = null;
         CxtbllAccess instance = new CxtbllAccess();
         using (DataTable dtAssemblies = instance.FetchSP("spXS_GetPlugins").Tables[0])
         {
            if (dtAssemblies != null && dtAssemblies.Rows.Count > 0)
            {
               assemblies = new List<Assembly>();
               foreach (DataRow assemRow in dtAssemblies.Rows)
               {
                  if (!assemRow.IsNull("AssemblyBinary"))
                  {
                     try
                     {
                        Assembly file = Assembly.Load((byte[])assemRow["AssemblyBinary"]);
                        assemblies.Add(file);
                     }
                     catch (Exception exe)
                     {
                        Console.WriteLine(exe);
                     }
                  }
               }
            }
         }

         return assemblies;
      }

      /// <summary>
      /// Gets the export queue plug ins.
      /// </summary>
      /// <param name="assemblies">The assemblies.</param>
      /// <returns></returns>
      private static List<Type> GetExportQueuePlugIns(List<Assembly> assemblies)
      {
         List<Type> types = new List<Type>();
         // An assembly whose GetTypes throws contributes no types. The assemblies before and after
         // it are still scanned.
         foreach (Assembly assembly in assemblies)
         {
            try
            {
               types.AddRange(assembly.GetTypes());
            }
            catch (ReflectionTypeLoadException exe)
            {
               Log.Error(exe.LoaderExceptions[0].Message, exe.LoaderExceptions[0].InnerException);
            }
            catch (Exception exeOther)
            {
               Log.Error("Error evaluating queue plugin assembly " + assembly.FullName, exeOther);
            }
         }

         var exportPlugins = types.FindAll(
             delegate (Type t)
             {
                // Null entries are skipped here, but GetExportAllPlugIns has no such check.
                if (t != null)
                {
                   var Interfaces = new List<Type>(t.GetInterfaces());

                   // Do the same for the Plugin Export Type
                   var attributes = t.GetCustomAttributes(typeof(ExportTypeAttribute), true);

                   // A type qualifies only if it has ExportTypeAttribute and implements
                   // IXExportQueuePlugin, the same rule LoadPlugin applies.
                   return (attributes != null && attributes.Length > 0 && Interfaces.Contains(typeof(IXExportQueuePlugin)));
                }

                return false;
             });

         return exportPlugins;
      }

      /// <summary>
      /// Gets the export all plug ins.
      /// </summary>
      /// <param name="assemblies">The assemblies.</param>
      /// <returns></returns>
      private static List<Type> GetExportAllPlugIns(List<Assembly> assemblies)
      {
         List<Type> types = new List<Type>();
         // Uses the same per-assembly error handling as GetExportQueuePlugIns, with a batch
         // wording in the log message.
         foreach (Assembly assembly in assemblies)
         {
            try
            {
               types.AddRange(assembly.GetTypes());
            }
            catch (ReflectionTypeLoadException exe)
            {
               Log.Error(exe.LoaderExceptions[0].Message, exe.LoaderExceptions[0].InnerException);
            }
            catch (Exception exeOther)
            {
               Log.Error("Error evaluating batch plugin assembly " + assembly.FullName, exeOther);
            }
         }

         var exportPlugins = types.FindAll(
             delegate (Type t)
             {
                var Interfaces = new List<Type>(t.GetInterfaces());

                // Do the same for the Plugin Export Type
                var attributes = t.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);

                // A type qualifies only if it has PluginExportTypeAttribute and implements
                // IXExportAllPlugin, the same rule LoadPlugin uses for batch plugins.
                return (attributes != null && attributes.Length > 0 && Interfaces.Contains(typeof(IXExportAllPlugin)));
             });

         return exportPlugins;
      }


   }

   /// <summary>
   /// Pairs a plugin assembly loaded into the current domain with the UpdatedWhen value from its
   /// database row.
   /// </summary>
   public class PluginAssemblyHost
   {
      public Assembly PluginAssembly { get; set; }
      public DateTime UpdatedWhen { get; set; }

      public PluginAssemblyHost(Assembly assembly, DateTime updated)
      {
         this.PluginAssembly = assembly;
         this.UpdatedWhen = updated;
      }
   }

   /// <summary>
   /// Deriving from MarshalByRefObject means CreateInstanceAndUnwrap hands back a proxy, so
   /// isPluginValid runs inside the temporary domain rather than the caller's.
   /// </summary>
   public class ReferenceLoader : MarshalByRefObject
   {

      /// <summary>
      /// Approves the bytes when any plugin ID reported by the utility equals pluginId,
      /// ignoring case. Returns false for an empty list, and throws if that list is null.
      /// </summary>
      public Boolean isPluginValid(byte[] pluginBytes, String pluginId)
      {
         General.PluginAssembly.PluginAssemblyUtility pluginAssemblyUtility = new General.PluginAssembly.PluginAssemblyUtility();
         string[] pluginIds = pluginAssemblyUtility.getPluginIdsFromBytes(ref pluginBytes);
         Boolean bApproved = false;
         // The loop stops at the first ID that matches. If the utility lists no IDs, the method
         // returns false.
         for (int i = 0; i < pluginIds.Length; i++)
         {
            if (pluginIds[i].Equals(pluginId, StringComparison.OrdinalIgnoreCase))
            {
               bApproved = true;
               break;
            }

         }
         return bApproved;
      }
   }
}
