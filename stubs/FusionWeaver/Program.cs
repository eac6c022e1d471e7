// Stands in for Photon Fusion's IL weaver: written from this project's callers, not Fusion's
// code. `[Networked, Capacity(N)] NetworkArray<T> X => default;` gets per-object storage: a private
// field `T[] <X>__storage`, and a getter that makes it `new T[N]` when null and returns
// `new NetworkArray<T>(field)`. Idempotent: a woven property is left alone, and an assembly with
// nothing to weave is not rewritten.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace FusionWeaver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FusionWeaver <assembly.dll>");
                return 2;
            }
            try
            {
                Weave(args[0]);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FusionWeaver: error: " + e.Message);
                return 1;
            }
        }

        private static void Weave(string path)
        {
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            var dll = new MemoryStream(File.ReadAllBytes(path));
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Deferred: attribute blobs that are never looked at are written back as they were, so
            // the referenced assemblies (which may not sit beside obj/) need not be resolved.
            var readerParams = new ReaderParameters { ReadingMode = ReadingMode.Deferred, InMemory = true, AssemblyResolver = resolver };
            if (symbols)
            {
                readerParams.ReadSymbols = true;
                readerParams.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
                readerParams.SymbolReaderProvider = new PortablePdbReaderProvider();
            }
            using (resolver)
            using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(dll, readerParams))
            {
                ModuleDefinition module = assembly.MainModule;
                int woven = 0;
                foreach (TypeDefinition type in AllTypes(module))
                {
                    foreach (PropertyDefinition property in type.Properties)
                    {
                        if (WeaveProperty(module, type, property))
                        {
                            woven++;
                            Console.WriteLine("FusionWeaver: wove " + type.FullName + "." + property.Name);
                        }
                    }
                }
                if (woven == 0) return;
                var writerParams = new WriterParameters();
                if (symbols)
                {
                    writerParams.WriteSymbols = true;
                    writerParams.SymbolWriterProvider = new PortablePdbWriterProvider();
                }
                var outDll = new MemoryStream();
                if (symbols)
                {
                    var outPdb = new MemoryStream();
                    writerParams.SymbolStream = outPdb;
                    assembly.Write(outDll, writerParams);
                    File.WriteAllBytes(path, outDll.ToArray());
                    File.WriteAllBytes(pdb, outPdb.ToArray());
                }
                else
                {
                    assembly.Write(outDll, writerParams);
                    File.WriteAllBytes(path, outDll.ToArray());
                }
            }
        }

        private static IEnumerable<TypeDefinition> AllTypes(ModuleDefinition module)
        {
            var stack = new Stack<TypeDefinition>(module.Types);
            while (stack.Count > 0)
            {
                TypeDefinition t = stack.Pop();
                yield return t;
                foreach (TypeDefinition nested in t.NestedTypes) stack.Push(nested);
            }
        }

        private static bool WeaveProperty(ModuleDefinition module, TypeDefinition type, PropertyDefinition property)
        {
            // Only NetworkArray properties are rewritten, unlike Fusion's weaver, which rewrites
            // every [Networked] property, so any other [Networked] property keeps its own getter
            // and is not replicated.
            if (!(property.PropertyType is GenericInstanceType arrayType) || arrayType.ElementType.FullName != "Fusion.NetworkArray`1") return false;
            if (property.GetMethod == null || !property.GetMethod.HasBody || property.GetMethod.IsStatic) return false;
            bool networked = false;
            int capacity = -1;
            foreach (CustomAttribute a in property.CustomAttributes)
            {
                string name = a.AttributeType.FullName;
                if (name == "Fusion.NetworkedAttribute") networked = true;
                else if (name == "Fusion.CapacityAttribute" && a.ConstructorArguments.Count == 1) capacity = (int)a.ConstructorArguments[0].Value;
            }
            if (!networked || capacity < 0) return false;
            string fieldName = "<" + property.Name + ">__storage";
            foreach (FieldDefinition f in type.Fields)
                if (f.Name == fieldName) return false;

            TypeReference element = arrayType.GenericArguments[0];
            // The elements live in a plain managed array on each object, unlike Fusion's weaver,
            // which backs networked properties with the object's network state, so nothing stored
            // here is sent to other peers.
            var field = new FieldDefinition(fieldName, FieldAttributes.Private, new ArrayType(element));
            type.Fields.Add(field);

            // NetworkArray<T>::.ctor(!0[]), built by hand so nothing needs resolving: !0 is the open
            // type's first generic parameter (a type reference lists none until asked for one).
            TypeReference open = arrayType.ElementType;
            if (open.GenericParameters.Count == 0) open.GenericParameters.Add(new GenericParameter("T", open));
            var ctor = new MethodReference(".ctor", module.TypeSystem.Void, arrayType) { HasThis = true };
            ctor.Parameters.Add(new ParameterDefinition(new ArrayType(open.GenericParameters[0])));

            MethodDefinition getter = property.GetMethod;
            MethodBody body = getter.Body;
            body.Instructions.Clear();
            body.Variables.Clear();
            body.ExceptionHandlers.Clear();
            getter.DebugInformation.SequencePoints.Clear();
            getter.DebugInformation.Scope = null;
            ILProcessor il = body.GetILProcessor();
            Instruction load = il.Create(OpCodes.Ldarg_0);
            il.Append(il.Create(OpCodes.Ldarg_0));
            il.Append(il.Create(OpCodes.Ldfld, field));
            il.Append(il.Create(OpCodes.Brtrue_S, load));
            il.Append(il.Create(OpCodes.Ldarg_0));
            il.Append(il.Create(OpCodes.Ldc_I4, capacity));
            il.Append(il.Create(OpCodes.Newarr, element));
            il.Append(il.Create(OpCodes.Stfld, field));
            il.Append(load);
            il.Append(il.Create(OpCodes.Ldfld, field));
            il.Append(il.Create(OpCodes.Newobj, ctor));
            il.Append(il.Create(OpCodes.Ret));
            body.MaxStackSize = 8;
            return true;
        }
    }
}
