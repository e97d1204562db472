/*
 * Builds, compiles and instantiates a C# proxy class at run time, and is meant to run inside a
 * separate application domain. GenerateRemotedProxyObject first loads the target class and
 * interface, but only from assemblies that pass the signature check in FileValidator. It asks
 * CreateProxyForInterface for a CodeDOM graph, compiles that graph in memory against the copies in
 * tempDir and their references, and returns an instance of Proxy.<ClassName>Proxy. The generated
 * class derives from RemotedProxyBase, implements the interface, holds the target instance in _obj
 * and forwards the interface's properties, methods and events to it. Each generated graph is also
 * written out as C# source to a fixed file in the temp path.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;

namespace IXVEVO.ActiveCheckLocalMode.SessionManager
{
    /// <summary>
    /// Derives from MarshalByRefObject so ProxyManager can create it inside a new domain and call
    /// it through a cross-domain reference. The loading and compiling it does then happen in that
    /// domain, not in the caller's.
    /// </summary>
    internal class ProxyGenerator : MarshalByRefObject
    {
        /// <summary>
        /// Every failure throws InitializationException: a rejected signature, a missing type, a
        /// compile error or a null compile result. A success returns the proxy, whose constructor
        /// has already created the target object and stored it in _obj.
        /// </summary>
        internal object GenerateRemotedProxyObject	(string tempDir, 
            string classAssemblyFilename, 
            string targetClassName, 
            string interfaceAssemblyFilename, 
            string targetInterfaceName)
        {
            Type type = null;
            // A file that fails the signature check is never loaded, so type stays null and the
            // same exception as for a missing class is thrown below.
            if (FileValidator.VerifyHPSignature(classAssemblyFilename))
                type = Assembly.LoadFrom(classAssemblyFilename).GetType(targetClassName);
            if (type == null)
                throw new InitializationException("The target class: " + targetClassName + " couldn't be loaded from: " + classAssemblyFilename + "...");

            Type interfaceType = null;
            if (FileValidator.VerifyHPSignature(interfaceAssemblyFilename))
                interfaceType = Assembly.LoadFrom(interfaceAssemblyFilename).GetType(targetInterfaceName);
            // Logged before the null check, so a failed lookup also shows up in the log.
            LogUtil.LogMsg("targetInterface=" + interfaceType);
            if (interfaceType == null)
                throw new InitializationException("The target class: " + targetInterfaceName + " couldn't be loaded from: " + interfaceAssemblyFilename + "...");
            
            // interfaceType is non-null here, so this always returns a graph and also writes its
            // source to the temp trace file.
            CodeCompileUnit generatedCode = GenerateProxyFromUnloadableAssembly(type, interfaceType);
            LogUtil.LogMsg("Code generated" + generatedCode);
            // Create a new CodeDOM compiler			
            CodeDomProvider codeDomProvider = CodeDomProvider.CreateProvider("CSharp");
            // References are rebuilt as tempDir plus the file name, so the compiler binds against
            // the copies in tempDir whatever directory the caller passed. CodeBase is a file URI,
            // and Path.GetFileName takes its last segment: a codebase ending in /Lib.dll gives
            // Lib.dll.
            string classAssemblyName = tempDir + "\\" + Path.GetFileName(classAssemblyFilename);
            // The executing assembly is referenced because the generated class derives from
            // RemotedProxyBase, which is declared in it.
            string currentAssemblyName = tempDir + "\\" + Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
            string interfaceAssemblyName = tempDir + "\\" +Path.GetFileName(interfaceAssemblyFilename);
            // Build the parameters for source compilation.
            CompilerParameters codeCompilerParameters = new CompilerParameters(new String[] { classAssemblyName, 
                                                                                                currentAssemblyName, 
                                                                                                interfaceAssemblyName });
            
            // Each AddRange runs before the next call, so later calls see earlier entries through
            // ReferencedAssemblies.Contains and skip them. For example, a reference shared by the
            // class and interface assemblies is added by the first call only.
            codeCompilerParameters.ReferencedAssemblies.AddRange(GetNonIncludedReferencedAssemblyFilenames(codeCompilerParameters, type, tempDir));
            codeCompilerParameters.ReferencedAssemblies.AddRange(GetNonIncludedReferencedAssemblyFilenames(codeCompilerParameters, interfaceType, tempDir));
            // GetType() is ProxyGenerator itself, so this adds the references of the assembly that
            // declares RemotedProxyBase.
            codeCompilerParameters.ReferencedAssemblies.AddRange(GetNonIncludedReferencedAssemblyFilenames(codeCompilerParameters, GetType(), tempDir));

            // In-memory output writes no assembly file and loads the result into the current
            // domain, which is the proxy's own domain when called through ProxyManager.
            codeCompilerParameters.GenerateInMemory = true;
            codeCompilerParameters.IncludeDebugInformation = true;
            // Compile the source and do we have a new assembly
            LogUtil.LogMsg("Begin compiler assembly");
            // Compiles the same graph that was written to the trace file, so reported errors can
            // be compared with that source.
            CompilerResults compilerResults = codeDomProvider.CompileAssemblyFromDom(codeCompilerParameters, generatedCode);
            // The errors are checked before CompiledAssembly is read, because a failed compilation
            // has no assembly to load. The text lists warnings too, but only an error is thrown.
            if (compilerResults != null && compilerResults.Errors != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\nDynamic Compiliation Errors\n------------------------------------------------\n");
                for (int i = 0; i < compilerResults.Errors.Count; i++)
                {
                    sb.AppendFormat("  {0}\n", compilerResults.Errors[i].ErrorText);
                }
                if (compilerResults.Errors.HasErrors)
                {
                    throw new InitializationException(sb.ToString());
                }
            }
            // A run with only warnings falls through to here, and a null results object or missing
            // assembly still ends in an exception rather than a null proxy.
            if (compilerResults == null || compilerResults.CompiledAssembly == null)
            {
                throw new InitializationException("\nDynamic Compiliation object is null");
            }
            // The name must match the namespace "Proxy" and the class name targetClass.Name +
            // "Proxy" built by CreateProxyForInterface; a target class Scanner gives
            // Proxy.ScannerProxy. Creating the instance runs RemotedProxyBase's constructor first,
            // which creates the target object. The generated constructor then stores that object
            // in _obj and hooks its events.
            object obj = compilerResults.CompiledAssembly.CreateInstance(
                "Proxy." + type.Name + "Proxy");
            LogUtil.LogMsg("finish generate object: " + obj);
            // The proxy is a MarshalByRefObject, so it goes back to the calling domain by
            // reference while staying in this domain.
            return obj;
        }

        /// <summary>
        /// Lists file names of assemblies referenced by targetType's assembly that the compiler
        /// does not yet have. If a file of that name exists in assemblyDirectory, the full path
        /// there is used; otherwise the bare file name, such as System.dll, is left for the
        /// compiler to resolve. Duplicates are filtered only against the current
        /// ReferencedAssemblies list, which is why callers add each result before making the next
        /// call.
        /// </summary>
        private string[] GetNonIncludedReferencedAssemblyFilenames(CompilerParameters compilerParameters, Type targetType, string assemblyDirectory)
        {
            ArrayList filenames = new ArrayList();
            foreach (AssemblyName assemblyName in targetType.Assembly.GetReferencedAssemblies())
            {
                // Make sure the referenced assembly binds ok (just in case it can't be found and to get location)
                Assembly referencedAssembly = Assembly.Load(assemblyName);

                // Make sure this type is not already included in another assembly
                bool alreadyIncluded = false;

                // CodeBase is a URI, but its last segment is the assembly's file name, and both
                // the directory lookup and the Contains test use that name.
                string referencedAssemblyFilename = Path.GetFileName(referencedAssembly.CodeBase);
                if (File.Exists(assemblyDirectory + @"\" + referencedAssemblyFilename))
                {
                    referencedAssemblyFilename = assemblyDirectory + @"\" + referencedAssemblyFilename;
                }
                // The test is an exact string match on the name built above, either the full temp
                // path or the bare file name.
                if (compilerParameters.ReferencedAssemblies.Contains(referencedAssemblyFilename))
                {
                    alreadyIncluded = true;
                }

                if (alreadyIncluded == false)
                {
                    filenames.Add(referencedAssemblyFilename);
                }
            }
            return (string[])filenames.ToArray(typeof(string));
        }

        /// <summary>
        /// Returns null when targetInterface is null. Otherwise it builds the graph and writes its
        /// source to the trace file before returning it.
        /// </summary>
        internal CodeCompileUnit GenerateProxyFromUnloadableAssembly(	Type targetClass, 
            Type targetInterface)
        {

            CodeCompileUnit ccu = null;
            if (targetInterface != null)
            {
                ccu = CreateProxyForInterface(targetClass, targetInterface);
                SaveCurrentCodeGraphToTraceOutputFile(ccu);
            }
            return ccu;
        }
        /// <summary>
        /// Builds a compile unit with one namespace, Proxy, holding one class,
        /// &lt;TargetClass&gt;Proxy, that derives from RemotedProxyBase and implements
        /// targetInterface. Members are generated in this order: constructor, the _obj field, the
        /// LoadProxiedObjectFromTargetAssembly override, then properties, methods and events. The
        /// constructor comes first because event generation appends its subscription statements to
        /// it.
        /// </summary>
        public static CodeCompileUnit CreateProxyForInterface	(Type targetClass, 
                                                                Type targetInterface)
        {
            // This compile unit will hold the generated class.
            CodeCompileUnit ccu = new CodeCompileUnit();

            // Create a namespace for our generate proxy

            CodeNamespace codeNamespace = new CodeNamespace("Proxy");
            ccu.Namespaces.Add(codeNamespace); 

            // Import the namespaces that we'll use, System and System.Diagnostics, 
            // in addition we need to import the target
            // types namespace so we can access the target type.
            codeNamespace.Imports.Add(new CodeNamespaceImport("System")); 
            codeNamespace.Imports.Add(new CodeNamespaceImport("System.Diagnostics"));
            codeNamespace.Imports.Add(new CodeNamespaceImport(targetClass.Namespace)); 
            // A second using is emitted only when the namespaces differ, so the same using is not
            // written twice.
            if (targetInterface.Namespace != targetClass.Namespace)
            {
                codeNamespace.Imports.Add(new CodeNamespaceImport(targetInterface.Namespace));
            }

            // Create the new proxy class that inherits from RemotedProxyBase and 
            // the required interface
            CodeTypeDeclaration classDcl = new CodeTypeDeclaration(targetClass.Name + "Proxy");
            // The base class is added before the interface because C# requires the base class
            // first in the base list, and the generator writes the list in the order given.
            CodeTypeReference baseTypeReference = new CodeTypeReference(typeof(RemotedProxyBase));
            classDcl.BaseTypes.Add(baseTypeReference);
            CodeTypeReference interfaceBaseTypeReference = new CodeTypeReference(targetInterface);
            classDcl.BaseTypes.Add(interfaceBaseTypeReference);
            codeNamespace.Types.Add(classDcl);


            // We need a default constructor that establishes the proxy class.
            CodeConstructor constructor = GenerateRemotedDefaultConstructor(targetClass, targetInterface);
            // This same constructor object is passed to GenerateInterfaceEvents below, so the
            // statements added to it there still end up in the generated class.
            classDcl.Members.Add(constructor);
            
            // Add the member field that will hold the proxied object
            classDcl.Members.Add(new CodeMemberField(new CodeTypeReference(targetClass),"_obj"));

            // Add the method that will load the proxied object
            classDcl.Members.Add(	GenerateLoadProxiedObjectFromTargetAssembly(targetClass, 
                                                                                targetInterface));

            // Add the properties that we need on the proxy (to satisfy the requirements of the
            // required interface.
            classDcl.Members.AddRange(GenerateInterfaceProperties(	targetClass, 
                                                                    targetInterface));

            // Add the methods that we need on the proxy (to satisfy the requirements of the
            // required interface.
            classDcl.Members.AddRange(GenerateInterfaceMethods(	targetClass, 
                                                                targetInterface));

            // Add the events that we need on the proxy (to satisfy the requirements of the
            // required interface.
            classDcl.Members.AddRange(GenerateInterfaceEvents(	constructor, 
                                                                targetClass, 
                                                                targetInterface));

            return ccu; 

        }

        /// <summary>
        /// Generates a public constructor whose body casts the base field proxiedObject to the
        /// target class and stores it in _obj, e.g. this._obj = ((Scanner)(this.proxiedObject)).
        /// RemotedProxyBase's constructor runs first and fills proxiedObject through the generated
        /// override, so the cast sees the created instance. Event subscriptions that
        /// GenerateInterfaceEvents appends come after this assignment, so they act on a set _obj.
        /// </summary>
        private static CodeConstructor GenerateRemotedDefaultConstructor(	Type targetClass, 
                                                                            Type targetInterface)
        {
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes =  MemberAttributes.Public ;

            CodeFieldReferenceExpression proxiedObjectField = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "proxiedObject");
            CodeCastExpression cast = new CodeCastExpression(targetClass, proxiedObjectField);
            CodeFieldReferenceExpression objField = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_obj");
            constructor.Statements.Add(new CodeAssignStatement(objField, cast));
            constructor.BaseConstructorArgs.Add(new CodeSnippetExpression(""));
            return constructor;
        }

        /// <summary>
        /// For each property of targetInterface, generates a public, non-virtual property of the
        /// same name and type that reads and writes that property on _obj. Accessors exist only
        /// where the interface property has them: a read-only int Count gets only get { return
        /// _obj.Count; }.
        /// </summary>
        private static CodeTypeMemberCollection GenerateInterfaceProperties( Type targetClass, 
                                                                            Type targetInterface)
        {

            CodeTypeMemberCollection col = new CodeTypeMemberCollection();
            foreach (PropertyInfo pi in targetInterface.GetProperties()) 
            {
                CodeMemberProperty property = new CodeMemberProperty();
                property.Name = pi.Name;
                property.Type = new CodeTypeReference(pi.PropertyType);
                property.HasGet = pi.CanRead;
                property.HasSet = pi.CanWrite;
                // Final makes the generated member non-virtual; being public with a matching
                // signature, it still implements the interface member.
                property.Attributes = MemberAttributes.Public | MemberAttributes.Final;

                // Index parameters become the generated property's parameters. For an interface
                // indexer, normally named Item, the C# generator writes a property with parameters
                // as this[...].
                ParameterInfo[] indexParameters = pi.GetIndexParameters();
                foreach (ParameterInfo paramInfo in indexParameters)
                {
                    property.Parameters.Add(new CodeParameterDeclarationExpression(paramInfo.ParameterType, paramInfo.Name));
                }

                if (pi.CanRead)
                {
                    // A plain property forwards as _obj.Name.
                    if (indexParameters.Length==0)
                    {
                        CodeMethodReturnStatement statement = new CodeMethodReturnStatement(
                            new CodePropertyReferenceExpression(new CodeVariableReferenceExpression("_obj"),pi.Name));
                        property.GetStatements.Add(statement);
                    }
                    else
                    {
                        
                        // An indexer forwards as _obj[a, b], naming each index parameter in order.
                        // CodeArrayIndexerExpression produces the same bracket syntax that C# uses
                        // for indexers.
                        CodeArrayIndexerExpression arrayIndexer = new CodeArrayIndexerExpression(
                            new CodeVariableReferenceExpression("_obj"), new CodeExpression[]{});
                        foreach (ParameterInfo paramInfo in indexParameters)
                        {
                            arrayIndexer.Indices.Add(new CodeVariableReferenceExpression(paramInfo.Name));
                        }                        
                        property.GetStatements.Add(new CodeMethodReturnStatement(arrayIndexer));
                    }
                }
                if (pi.CanWrite)
                {
                    if (indexParameters.Length==0)
                    {
                        // value is the implicit parameter of the generated setter.
                        property.SetStatements.Add(new CodeAssignStatement(
                            new CodePropertyReferenceExpression(
                            new CodeVariableReferenceExpression("_obj"),pi.Name),
                            new CodeVariableReferenceExpression("value")));
                    }
                    else
                    {
                        
                        CodeArrayIndexerExpression arrayIndexer = new CodeArrayIndexerExpression(
                            new CodeVariableReferenceExpression("_obj"), new CodeExpression[]{});
                        foreach (ParameterInfo paramInfo in indexParameters)
                        {
                            arrayIndexer.Indices.Add(new CodeVariableReferenceExpression(paramInfo.Name));
                        }                        
                        property.SetStatements.Add(new CodeAssignStatement(arrayIndexer, 
                            new CodeVariableReferenceExpression("value")));
                    }
                }
                col.Add(property);
            }
            return col;
        }

        /// <summary>
        /// For each ordinary method of targetInterface, generates a public method with the same
        /// name, return type and parameters that calls the same method on _obj. It returns the
        /// call's result unless the return type is void. Property accessors and event add/remove
        /// methods carry SpecialName and are skipped, since properties and events are generated
        /// separately. For example, bool TryGet(string key, out int value) becomes public bool
        /// TryGet(string key, out int value) { return _obj.TryGet(key, out value); }.
        /// </summary>
        private static CodeTypeMemberCollection GenerateInterfaceMethods(Type targetClass, 
            Type targetInterface)
        {

            CodeTypeMemberCollection col = new CodeTypeMemberCollection();
            foreach (MethodInfo mi in targetInterface.GetMethods()) 
            {
                if ((mi.Attributes & MethodAttributes.SpecialName)==0)
                {

                    CodeMemberMethod method = new CodeMemberMethod();
                    method.Name = mi.Name;
                    method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                    method.ReturnType = new CodeTypeReference(mi.ReturnType);

                    CodeMethodReturnStatement codeReturnStatement = null;
                    CodeMethodInvokeExpression internalMethodCall = new CodeMethodInvokeExpression(
                        new CodeVariableReferenceExpression("_obj"),mi.Name,new CodeExpression[]{});
                    
                    // The return statement wraps this same call expression object, so arguments
                    // added to internalMethodCall in the loop below also appear inside the return.
                    if (mi.ReturnType != typeof(void))
                    {
                        codeReturnStatement = new CodeMethodReturnStatement(internalMethodCall);
                    }

                    foreach(ParameterInfo paramInfo in mi.GetParameters())
                    {
                        FieldDirection direction = FieldDirection.In;
                        Type paramType;
                        // A ref or out parameter has a by-ref type such as Int32&. The element
                        // type is declared and the direction is set instead, with IsOut telling
                        // out from ref.
                        if (paramInfo.ParameterType.IsByRef==true)
                        {
                            paramType = paramInfo.ParameterType.GetElementType();
                            if (paramInfo.IsOut==true)
                            {
                                direction = FieldDirection.Out;
                            } else {
                                direction = FieldDirection.Ref;
                            }
            
                        } else {
                            paramType = paramInfo.ParameterType;
                        }
                        method.Parameters.Add(new CodeParameterDeclarationExpression(paramType, paramInfo.Name){Direction=direction});
                        // The argument uses the same direction as the declaration, so out and ref
                        // values flow back through the proxy to its caller.
                        internalMethodCall.Parameters.Add(new CodeDirectionExpression(direction, new CodeArgumentReferenceExpression(paramInfo.Name)));
                            }

                    if (codeReturnStatement == null)
                    {
                        method.Statements.Add(internalMethodCall);
                    } else  
                    {
                        method.Statements.Add(codeReturnStatement);
                    } 
                    col.Add(method);
                }                
            }
            return col;
        }

        /// <summary>
        /// Generates the protected override that RemotedProxyBase's constructor calls: return
        /// Activator.CreateInstance(typeof(TargetClass)). The target class therefore needs a public
        /// parameterless constructor, and the instance is created in the domain that runs the
        /// proxy's constructor. The method reads no fields, which matters because it runs before
        /// the derived constructor body.
        /// </summary>
        private static CodeMemberMethod GenerateLoadProxiedObjectFromTargetAssembly ( 	Type targetClass, 
                                                                                        Type targetInterface)
        {
            // Get the type of the target class, this is required for the CreateInstance static
            // method on System.Activator
            CodeTypeOfExpression targetTypeReference = new CodeTypeOfExpression(targetClass);

            // Creat a method invoke on System.Activaotr class, with a method of CreateInstace
            // and a parameter of the target type reference that we obtained above.
            CodeMethodInvokeExpression createInstance = new CodeMethodInvokeExpression(
                new CodeTypeReferenceExpression(typeof(System.Activator)),
                "CreateInstance",new CodeExpression[]{targetTypeReference});

            // Generate a return statement that returns the created instance
            CodeMethodReturnStatement createInstanceReturn = new CodeMethodReturnStatement(createInstance);

            // Create a new method definition in our code structure (for the proxy class).  
            // Declare it as overridden/protected - and has a return statement that we created above.
            return new  CodeMemberMethod(){Name="LoadProxiedObjectFromTargetAssembly", 
                                              ReturnType=new CodeTypeReference(typeof(object)), 
                                              Attributes=	MemberAttributes.Override | 
                                                        MemberAttributes.Family, 
                                              Statements={createInstanceReturn}};

        }

        private static CodeMemberMethod GenerateSerializableFromTargetAssembly(	Type targetClass, 
                                                                                Type targetInterface)
        {
            CodeTypeOfExpression targetTypeReference = new CodeTypeOfExpression(targetClass);
            CodeMemberMethod codeRemotedProxyMethod	= null;
            foreach (MethodInfo mi in targetInterface.GetMethods()) 
            {
                if ((mi.Attributes & MethodAttributes.SpecialName)==0 && string.Compare("GetObjectData", mi.Name, false)==0)
                {
                    codeRemotedProxyMethod = new CodeMemberMethod();
                    codeRemotedProxyMethod.Name = mi.Name;
                    codeRemotedProxyMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                    codeRemotedProxyMethod.ReturnType = new CodeTypeReference(mi.ReturnType);

                    CodeMethodReturnStatement codeReturnStatement = null;
                    CodeMethodInvokeExpression internalMethodCall = new CodeMethodInvokeExpression(
                        new CodeVariableReferenceExpression("info"),"SetType",new CodeExpression[]{targetTypeReference});
                    
                    if (mi.ReturnType != typeof(void))
                    {
                        codeReturnStatement = new CodeMethodReturnStatement(internalMethodCall);
                    }

                    foreach(ParameterInfo paramInfo in mi.GetParameters())
                    {
                        FieldDirection direction = FieldDirection.In;
                        Type paramType;
                        if (paramInfo.ParameterType.IsByRef==true)
                        {
                            paramType = paramInfo.ParameterType.GetElementType();
                            if (paramInfo.IsOut==true)
                            {
                                direction = FieldDirection.Out;
                            } else {
                                direction = FieldDirection.Ref;
                            }
            
                        } else {
                            paramType = paramInfo.ParameterType;
                        }
                        codeRemotedProxyMethod.Parameters.Add(new CodeParameterDeclarationExpression(paramType, paramInfo.Name){Direction=direction});
                    }

                    if (codeReturnStatement == null)
                    {
                        codeRemotedProxyMethod.Statements.Add(internalMethodCall);
                    } else  
                    {
                        codeRemotedProxyMethod.Statements.Add(codeReturnStatement);
                    } 
                }                
            }
            return codeRemotedProxyMethod;
        }
        /// <summary>
        /// For each event of targetInterface, generates three things: a public event of the same
        /// delegate type, a private On&lt;Name&gt; handler with the delegate's Invoke signature,
        /// and a constructor statement subscribing that handler to _obj's event. Proxy subscribers
        /// thus hear events the inner object raises. For event EventHandler Changed, the
        /// constructor gets _obj.Changed += this.OnChanged, and OnChanged(object sender, EventArgs
        /// e) invokes Changed with (this, e).
        /// </summary>
        private static CodeTypeMemberCollection GenerateInterfaceEvents( CodeConstructor constructor,
            Type targetClass, 
            Type targetInterface)
        {
            CodeTypeMemberCollection col = new CodeTypeMemberCollection();
            foreach (EventInfo ei in targetInterface.GetEvents()) 
            {
                if (ei.IsSpecialName==false)
                {
                    CodeMemberEvent eventProxy = new CodeMemberEvent();
                    eventProxy.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                    eventProxy.Name = ei.Name;
                    eventProxy.Type = new CodeTypeReference(ei.EventHandlerType);
                    col.Add(eventProxy);

                    CodeMemberMethod eventMethodListener	= new CodeMemberMethod();
                    // The handler is named "On" plus the event name, so an interface member with
                    // that same name would clash with it in the generated class.
                    eventMethodListener.Name				= "On"+ei.Name;
                    eventMethodListener.Attributes			= MemberAttributes.Private | MemberAttributes.Final;
                    eventMethodListener.ReturnType			= new CodeTypeReference(typeof(void));

                    // Call to the actual invoke function
                    CodeDelegateInvokeExpression cdie = new CodeDelegateInvokeExpression(new CodeVariableReferenceExpression("eventDelegate"));
                            
                    // Process paramaters
                    foreach(ParameterInfo pi in ei.EventHandlerType.GetMethod("Invoke").GetParameters())
                    {
                        // Parameters come from the delegate type's Invoke method, which carries
                        // the event's signature; by-ref ones are handled as for methods.
                        FieldDirection direction = FieldDirection.In;
                        Type paramType;
                        if (pi.ParameterType.IsByRef==true)
                        {
                            paramType = pi.ParameterType.GetElementType();
                            if (pi.IsOut==true)
                            {
                                direction = FieldDirection.Out;
                            } 
                            else 
                            {
                                direction = FieldDirection.Ref;
                            }
            
                        } 
                        else 
                        {
                            paramType = pi.ParameterType;
                        }
                        eventMethodListener.Parameters.Add(new CodeParameterDeclarationExpression(paramType, pi.Name){Direction=direction});
                        // A non-ref object parameter named sender is replaced by this, so proxy
                        // subscribers see the proxy as the sender rather than _obj. Every other
                        // parameter is passed on unchanged with its direction.
                        if((pi.ParameterType==typeof(object)) && 
                            (pi.Name=="sender") && 
                            (pi.ParameterType.IsByRef==false) )
                        {
                            cdie.Parameters.Add(new CodeThisReferenceExpression());
                        }
                        else
                        {
                            cdie.Parameters.Add(new CodeDirectionExpression(direction, new CodeArgumentReferenceExpression(pi.Name))); 
                        }
                    }


                    // Generate: EventType eventDelegate = eventName;
                    eventMethodListener.Statements.Add(
                        new CodeVariableDeclarationStatement(	ei.EventHandlerType, 
                        "eventDelegate", 
                        new CodeVariableReferenceExpression(ei.Name)));
                            
                    //Generate: if(eventDelegate != null) 
                    eventMethodListener.Statements.Add(
                        new CodeConditionStatement(
                        new CodeBinaryOperatorExpression(
                        new CodeVariableReferenceExpression("eventDelegate"), 
                        CodeBinaryOperatorType.IdentityInequality, 
                        new CodePrimitiveExpression(null)),
                        new CodeStatement[] { new CodeExpressionStatement(cdie)} ));
                    // The handler copies the event into a local before the null test. This keeps
                    // the invoke from hitting null if the last subscriber is removed in between;
                    // with no subscribers the handler does nothing.
                    col.Add(eventMethodListener);

                    // Generate in the constructor: _obj.eventName  += new EventHandler(OnEventName);
                    constructor.Statements.Add(new CodeAttachEventStatement(
                        new CodeEventReferenceExpression(new CodeVariableReferenceExpression("_obj"), ei.Name),
                        new CodeMethodReferenceExpression(new CodeThisReferenceExpression(),eventMethodListener.Name)));

                }
            }
            // The returned collection holds the events and their handlers; the subscriptions went
            // directly into the constructor passed in.
            return col;
        }

        /// <summary>
        /// Each call overwrites the same file in the temp path, so only the most recently generated
        /// proxy's source is kept, independent of tempDir.
        /// </summary>
        private static void SaveCurrentCodeGraphToTraceOutputFile(CodeCompileUnit ccu)
        {
            // This method is used solely to write the generated code into a file 
            // in the temp directory, so it can be inspected.

            // First create a codedom compiler
            CodeDomProvider prov			= CodeDomProvider.CreateProvider("CSharp");
            // Create a new file to receive the generated code						  
            StreamWriter sw = new StreamWriter(System.IO.Path.GetTempPath()+"ACLM_GeneratedProxy.cs", false);
            //  Generate the code and write it into the file stream
            prov.GenerateCodeFromCompileUnit(ccu, sw, new CodeGeneratorOptions());
            // Close the file 	
            sw.Close();
        }

    }


}
