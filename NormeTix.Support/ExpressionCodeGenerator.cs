/*
 * Turns a LINQ expression tree into C# source text: a run of statements that, when compiled and
 * run, rebuild the same tree through factory calls on the Expression class. Visiting the tree only
 * pushes deferred builders onto a stack, and each parent pops its children's builders in the order
 * of its factory's arguments. Every node and every MethodInfo gets one cache entry that counts how
 * often it is reached. Only after the whole traversal does Generate run the root builder, so each
 * count is final by then. An entry reached once is written inline; an entry reached more than once
 * becomes a named local declared ahead of the final assignment.
 */
using System.CodeDom;
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NormeTix.Support
{
    /// <summary>
    /// All four collections below are instance state that Generate clears at its start, so one
    /// instance handles one tree per call and is reused by calling Generate again.
    /// </summary>
    internal sealed class ExpressionCodeGenerator : ExpressionVisitor
    {
        /// <summary>
        /// Walks up the base-type chain until Type.IsPublic is true, because generated code can
        /// only name accessible types, and the runtime type of a node or MethodInfo may be a
        /// non-public subclass. IsPublic is false for nested types, so even a public nested type is
        /// replaced by its base. Every class chain ends at object, which is public.
        /// </summary>
        private static Type FindPublicType(Type type)
        {
            while (!type.IsPublic)
                type = type.BaseType;
            return type;
        }

        /// <summary>
        /// Local declarations for hoisted entries. ExpressionCacheEntry.OptimizedCodeExpression
        /// appends them in the order builders first ask for them, and Generate writes them between
        /// the result declaration and the final assignment.
        /// </summary>
        private readonly List<CodeStatement> statements = new List<CodeStatement>();
        /// <summary>
        /// Keyed by the Expression node or the MethodInfo itself, so both kinds share one table and
        /// one naming scheme.
        /// </summary>
        private readonly Dictionary<object, ExpressionCacheEntry> expressionCache = new Dictionary<object, ExpressionCacheEntry>();
        /// <summary>
        /// Holds deferred builders rather than finished code. Each Visit call leaves exactly one
        /// net builder here, which the parent pops in argument order.
        /// </summary>
        private readonly Stack<Func<CodeExpression>> expressionStack = new Stack<Func<CodeExpression>>();
        /// <summary>
        /// Every variable name handed out during one Generate call, used by CreateSafeName to avoid
        /// collisions.
        /// </summary>
        private readonly HashSet<string> identifiers = new HashSet<string>();

        /// <summary>
        /// Generates executable code for the specified expression tree.
        /// </summary>
        /// <param name="expression">The expression tree to process.</param>
        /// <returns>The generated code.</returns>
        public string Generate(Expression expression)
        {
            // Reserves "expression" because the output declares and assigns a local of that name,
            // so a lambda parameter called expression is renamed expression1.
            identifiers.Clear();
            identifiers.Add("expression");
            statements.Clear();
            expressionCache.Clear();
            expressionStack.Clear();

            // Traversal only records builders and counts references; no CodeDOM exists yet.
            // Afterwards the root's builder is the only one left on the stack.
            this.Visit(expression);

            var options = new CodeGeneratorOptions
            {
                BracingStyle = "C"
            };

            using (var output = new StringWriter())
            {
                // Running the root builder builds the whole CodeDOM tree and, as a side effect,
                // fills statements with declarations for entries reached more than once, so it
                // must come before the statements loop. For x => x + 1, x is reached twice
                // (parameter list and body) and becomes a declared local, while the constant, the
                // addition and the lambda stay inline in the final assignment.
                CodeExpression resultExpression = expressionStack.Pop()();
                CSharpCodeProvider provider = new CSharpCodeProvider(new Dictionary<string, string> { { "CompilerVersion", "v4.0" } });
                // Writes the declaration of the result local first, under the name reserved at the
                // top.
                provider.GenerateCodeFromStatement(
                    new CodeVariableDeclarationStatement(new CodeTypeReference(typeof(Expression)), "expression"),
                    output,
                    options);
                // Locals appear in the order they were first requested while the root builder ran.
                foreach (CodeStatement statement in this.statements)
                {
                    provider.GenerateCodeFromStatement(statement, output, options);
                }
                // The last statement assigns the root expression, which may refer to any of the
                // locals declared above it.
                provider.GenerateCodeFromStatement(new CodeAssignStatement(new CodeVariableReferenceExpression("expression"), resultExpression), output, options);
                // A StringWriter keeps its text after Close, so ToString still returns the full
                // output.
                output.Close();

                return output.ToString();
            }
        }

        /// <summary>
        /// Dispatches the expression to one of the more specialized visit methods in this class.
        /// </summary>
        public override Expression Visit(Expression node)
        {
            // A null child, such as the instance of a static call, becomes a literal null
            // argument. A node already in the cache is not traversed again; only its count grows.
            // A repeated subtree is therefore hoisted at its root, and its inner nodes are not
            // counted a second time.
            ExpressionCacheEntry entry;
            if (node == null)
            {
                this.expressionStack.Push(
                    () => new CodePrimitiveExpression(null));
            }
            else if (this.expressionCache.TryGetValue(node, out entry))
            {
                entry.AddReference();
                this.expressionStack.Push(
                    () => entry.OptimizedCodeExpression);
            }
            else
            {
                // First sighting of this node: the specialized method registers it and pushes its
                // builder.
                return base.Visit(node);
            }

            return node;
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            // Right is visited before Left so that Left ends up on top and is popped first,
            // matching MakeBinary(type, left, right, liftToNull, method).
            this.Visit(node.Right);
            this.Visit(node.Left);
            // Registration must happen before the builder runs, because CreateCall looks the node
            // up in the cache; the name is subExpression or the next free subExpressionN.
            this.RegisterExpression(node, "subExpression");
            var arguments = new List<Func<CodeExpression>>();
            // The node type is written as a field of ExpressionType, for example
            // ExpressionType.Add.
            arguments.Add(
                () => new CodeFieldReferenceExpression(
                    new CodeTypeReferenceExpression(typeof(ExpressionType)),
                    node.NodeType.ToString()));
            arguments.Add(this.expressionStack.Pop());
            arguments.Add(this.expressionStack.Pop());
            arguments.Add(
                () => new CodePrimitiveExpression(node.IsLiftedToNull));
            // An operator method gets its own entry keyed by the MethodInfo, shared with unary
            // nodes and calls that use the same method. A method used twice is fetched once into a
            // local such as op_AdditionMethodInfo.
            if (node.Method != null)
            {
                ExpressionCacheEntry entry;
                if (!this.expressionCache.TryGetValue(node.Method, out entry))
                {
                    // A new MethodInfo entry starts at one reference and holds the reflection
                    // lookup itself, not an invoke expression to fill, so it never goes through
                    // CreateCall.
                    this.RegisterExpression(node.Method, this.CreateMethodFetcher(node.Method), this.CreateVariableName(node.Method.Name + "MethodInfo"));
                    entry = this.expressionCache[node.Method];
                }
                else
                {
                    entry.AddReference();
                }
                arguments.Add(
                    () => entry.OptimizedCodeExpression);
            }
            else
            {
                arguments.Add(
                    () => new CodePrimitiveExpression(null));
            }

            // This runs only when a parent's CreateCall or Generate invokes it, after the whole
            // traversal, when all reference counts are final.
            this.expressionStack.Push(
                () =>
                {
                    var entry = this.CreateCall("MakeBinary", node, arguments);
                    return entry.OptimizedCodeExpression;
                });

            return node;
        }

        protected override Expression VisitBlock(BlockExpression node)
        {
            // Block expressions are not handled. Generation stops with a NotImplementedException
            // carrying ExpressionDumper's text for the node, as it does for every other
            // unsupported kind below.
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitConditional(ConditionalExpression node)
        {
            // Children are visited in reverse, so they pop as test, ifTrue, ifFalse, the order
            // Expression.Condition takes.
            this.Visit(node.IfFalse);
            this.Visit(node.IfTrue);
            this.Visit(node.Test);
            this.RegisterExpression(node);
            var arguments = new List<Func<CodeExpression>>();
            arguments.Add(this.expressionStack.Pop());
            arguments.Add(this.expressionStack.Pop());
            arguments.Add(this.expressionStack.Pop());
            this.expressionStack.Push(
                () =>
                {
                    var entry = this.CreateCall("Condition", node, arguments);
                    return entry.OptimizedCodeExpression;
                });

            return node;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            this.RegisterExpression(node, "subExpression");
            object value = node.Value;
            Type type = node.Type;
            // Enums are forced to TypeCode.Object because GetTypeCode would report their
            // underlying integer type; this sends them to the named-member branch below.
            TypeCode typeCode = type.IsEnum ? TypeCode.Object : Type.GetTypeCode(type);
            switch (typeCode)
            {
                // Emitted as Expression.Constant(DBNull.Value).
                case TypeCode.DBNull:
                    this.expressionStack.Push(
                        () =>
                        {
                            var entry = this.CreateCall("Constant", node,
                                () => new CodeFieldReferenceExpression(
                                    new CodeTypeReferenceExpression(typeof(DBNull)),
                                    "Value"));
                            return entry.OptimizedCodeExpression;
                        });
                    break;

                case TypeCode.Object:
                    // A null constant of any reference type goes on to the literal branch and
                    // becomes Expression.Constant(null).
                    if (node.Value != null)
                    {
                        if (type.IsEnum)
                        {
                            this.expressionStack.Push(
                                () =>
                                {
                                    // The enum value is written as Type.Member, using the value's
                                    // ToString as the member name.
                                    var entry = this.CreateCall("Constant", node,
                                        () => new CodeFieldReferenceExpression(
                                            new CodeTypeReferenceExpression(type),
                                            value.ToString()));
                                    return entry.OptimizedCodeExpression;
                                });
                        }
                        else
                        {
                            // Non-null objects other than enums have no literal form here.
                            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
                        }
                        break;
                    }
                    goto case TypeCode.Boolean;

                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                case TypeCode.String:
                    // These values are emitted as literals by CodePrimitiveExpression.
                    this.expressionStack.Push(
                        () =>
                        {
                            var entry = this.CreateCall("Constant", node,
                                () => new CodePrimitiveExpression(node.Value));
                            return entry.OptimizedCodeExpression;
                        });
                    break;

                case TypeCode.DateTime:
                    this.expressionStack.Push(
                        () =>
                        {
                            // Rebuilt as new DateTime(ticks, DateTimeKind.X), which keeps both the
                            // exact tick count and the kind.
                            var entry = this.CreateCall("Constant", node,
                                () => new CodeObjectCreateExpression(typeof(DateTime),
                                    new CodePrimitiveExpression(((DateTime)value).Ticks),
                                    new CodeFieldReferenceExpression(
                                        new CodeTypeReferenceExpression(typeof(DateTimeKind)),
                                        ((DateTime)value).Kind.ToString())));
                            return entry.OptimizedCodeExpression;
                        });
                    break;

                default:
                    // Remaining type codes, such as TypeCode.Empty, end here.
                    throw new IndexOutOfRangeException("typeCode");
            }

            return node;
        }

        protected override Expression VisitDynamic(DynamicExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitDefault(DefaultExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitGoto(GotoExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitInvocation(InvocationExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override LabelTarget VisitLabelTarget(LabelTarget node)
        {
            // LabelTarget is not an Expression, so only the type name is given.
            throw new NotImplementedException(typeof(LabelTarget).Name);
        }

        protected override Expression VisitLabel(LabelExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            // Traverse this expression tree
            node.Parameters.Reverse().ForEach(p => this.Visit(p));
            // Parameters are visited before the body, so a body reference to the same
            // ParameterExpression is a cache hit. The parameter is then hoisted into one local
            // that the parameter list and the body share, keeping them the same instance.
            this.Visit(node.Body);

            // Create invocation expression
            var arguments = new List<Func<CodeExpression>>();
            // The body was pushed last and pops first. The parameters were pushed last-to-first,
            // so after the body they come off starting with the first one.
            arguments.Add(this.expressionStack.Pop());
            arguments.AddRange(this.expressionStack.Pop(node.Parameters.Count));
            // Registered after its children, so its variable name is reserved after theirs.
            this.RegisterExpression(node);
            this.expressionStack.Push(
                () =>
                {
                    // T is the delegate type, giving Expression.Lambda<T>(body, parameter, ...).
                    var entry = this.CreateCall<T>("Lambda", node, arguments);
                    return entry.OptimizedCodeExpression;
                });

            return node;
        }

        protected override Expression VisitLoop(LoopExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            // Only fields and properties are supported; methods, events and other member kinds
            // fall through to the throw below.
            switch (node.Member.MemberType)
            {
                case MemberTypes.Field:
                case MemberTypes.Property:
                    // A static member has no instance, so a typeof of its declaring type is pushed
                    // in place of an instance builder, keeping exactly one item to pop.
                    if (node.Expression == null)
                        this.expressionStack.Push(
                            () => new CodeTypeOfExpression(node.Member.DeclaringType));
                    else
                        this.Visit(node.Expression);
                    this.RegisterExpression(node);
                    var arguments = new List<Func<CodeExpression>>();
                    arguments.Add(this.expressionStack.Pop());
                    arguments.Add(
                        () => new CodePrimitiveExpression(node.Member.Name));
                    this.expressionStack.Push(
                        () =>
                        {
                            // Chooses Expression.Property or Expression.Field by member kind and
                            // passes the member name as a string.
                            var methodName = node.Member.MemberType == MemberTypes.Property ? "Property" : "Field";
                            var entry = this.CreateCall(methodName, node, arguments);
                            return entry.OptimizedCodeExpression;
                        });

                    return node;
            }

            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitIndex(IndexExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            // Traverse this expression tree
            node.Arguments.Reverse().ForEach(p => this.Visit(p));
            // Arguments are visited last-to-first and the instance last, so the instance pops
            // first; for a static call Object is null and Visit turns it into a null literal.
            this.Visit(node.Object);

            // Create invocation expression
            var arguments = new List<Func<CodeExpression>>();
            arguments.Add(this.expressionStack.Pop());
            ExpressionCacheEntry entry;
            // Same MethodInfo caching as in VisitBinary: the first use registers a GetMethod
            // lookup, and each later use adds a reference.
            if (!this.expressionCache.TryGetValue(node.Method, out entry))
            {
                this.RegisterExpression(node.Method, this.CreateMethodFetcher(node.Method), this.CreateVariableName(node.Method.Name + "MethodInfo"));
                entry = this.expressionCache[node.Method];
            }
            else
            {
                entry.AddReference();
            }
            arguments.Add(
                () =>
                {
                    return entry.OptimizedCodeExpression;
                });
            // Arguments follow the instance and the method, matching Expression.Call(instance,
            // method, arguments...).
            arguments.AddRange(this.expressionStack.Pop(node.Arguments.Count));
            this.RegisterExpression(node);
            this.expressionStack.Push(
                () =>
                {
                    // The method argument's builder reads entry while CreateCall evaluates
                    // arguments, which is before this assignment replaces entry with the call's
                    // own entry, so it still yields the MethodInfo.
                    entry = this.CreateCall("Call", node, arguments);
                    return entry.OptimizedCodeExpression;
                });

            return node;
        }

        protected override Expression VisitNewArray(NewArrayExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitNew(NewExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // The parameter's own name becomes the variable name, for example x, or x1 if x is
            // taken; unnamed parameters get parameter, parameter1, and so on.
            this.RegisterExpression(node, string.IsNullOrEmpty(node.Name) ? "parameter" : node.Name);
            this.expressionStack.Push(
                () =>
                {
                    var arguments = new List<Func<CodeExpression>>();
                    // The type is replaced by its nearest public type so the typeof compiles. A
                    // name argument is added only when there is a name, which picks between the
                    // one- and two-argument Expression.Parameter overloads.
                    arguments.Add(() => new CodeTypeOfExpression(ExpressionCodeGenerator.FindPublicType(node.Type)));
                    if (!string.IsNullOrEmpty(node.Name))
                    {
                        arguments.Add(() => new CodePrimitiveExpression(node.Name));
                    }

                    var entry = this.CreateCall("Parameter", node, arguments);
                    return entry.OptimizedCodeExpression;
                });
            return node;
        }

        protected override Expression VisitRuntimeVariables(RuntimeVariablesExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override SwitchCase VisitSwitchCase(SwitchCase node)
        {
            throw new NotImplementedException(typeof(SwitchCase).Name);
        }

        protected override Expression VisitSwitch(SwitchExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override CatchBlock VisitCatchBlock(CatchBlock node)
        {
            throw new NotImplementedException(typeof(CatchBlock).Name);
        }

        protected override Expression VisitTry(TryExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitTypeBinary(TypeBinaryExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            this.Visit(node.Operand);
            this.RegisterExpression(node);
            var arguments = new List<Func<CodeExpression>>();
            // Arguments match MakeUnary(unaryType, operand, type, method), where node.Type is the
            // result type, for example the target type of a Convert.
            arguments.Add(
                () => new CodeFieldReferenceExpression(
                    new CodeTypeReferenceExpression(typeof(ExpressionType)),
                    node.NodeType.ToString()));
            arguments.Add(this.expressionStack.Pop());
            arguments.Add(
                () => new CodeTypeOfExpression(node.Type));
            if (node.Method != null)
            {
                ExpressionCacheEntry entry;
                // Operator methods are cached by MethodInfo as in VisitBinary.
                if (!this.expressionCache.TryGetValue(node.Method, out entry))
                {
                    this.RegisterExpression(node.Method, this.CreateMethodFetcher(node.Method), this.CreateVariableName(node.Method.Name + "MethodInfo"));
                    entry = this.expressionCache[node.Method];
                }
                else
                {
                    entry.AddReference();
                }
                arguments.Add(
                    () => entry.OptimizedCodeExpression);
            }
            else
            {
                arguments.Add(
                    () => new CodePrimitiveExpression(null));
            }

            this.expressionStack.Push(
                () =>
                {
                    var entry = this.CreateCall("MakeUnary", node, arguments);
                    return entry.OptimizedCodeExpression;
                });

            return node;
        }

        protected override Expression VisitMemberInit(MemberInitExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override Expression VisitListInit(ListInitExpression node)
        {
            throw new NotImplementedException(ExpressionDumper.GetExpressionInfo(node));
        }

        protected override ElementInit VisitElementInit(ElementInit node)
        {
            // The binding and initializer hooks below are not supported either and report only
            // their type name.
            throw new NotImplementedException(typeof(ElementInit).Name);
        }

        protected override MemberBinding VisitMemberBinding(MemberBinding node)
        {
            throw new NotImplementedException(typeof(MemberBinding).Name);
        }

        protected override MemberAssignment VisitMemberAssignment(MemberAssignment node)
        {
            throw new NotImplementedException(typeof(MemberAssignment).Name);
        }

        protected override MemberMemberBinding VisitMemberMemberBinding(MemberMemberBinding node)
        {
            throw new NotImplementedException(typeof(MemberMemberBinding).Name);
        }

        protected override MemberListBinding VisitMemberListBinding(MemberListBinding node)
        {
            throw new NotImplementedException(typeof(MemberListBinding).Name);
        }

        /// <summary>
        /// Creates a expression to a call on the <see cref="Expression"/> class,
        /// eg. <code>Expression.AddChecked(arg0, arg1)</code> which creates an
        /// expression
        /// </summary>
        /// <param name="methodName">The name of the <see cref="Expression"/>
        /// method to call.</param>
        /// <param name="node">The <see cref="Expression"/> node the call is representing.</param>
        /// <param name="arguments">The arguments to parse to the method.</param>
        /// <returns>The call expression.</returns>
        private ExpressionCacheEntry CreateCall(string methodName, Expression node, params Func<CodeExpression>[] arguments)
        {
            // No type arguments, so the non-generic form Expression.Name(...) is produced.
            return this.CreateCall(methodName, node, arguments.AsEnumerable(), new Type[0]);
        }

        /// <summary>
        /// Creates a expression to a call on the <see cref="Expression"/> class,
        /// eg. <code>Expression.AddChecked(arg0, arg1)</code> which creates an
        /// expression parameter
        /// </summary>
        /// <param name="methodName">The name of the <see cref="Expression"/>
        /// method to call.</param>
        /// <param name="node">The <see cref="Expression"/> node the call is representing.</param>
        /// <param name="arguments">The arguments to parse to the method.</param>
        /// <returns>The call expression.</returns>
        private ExpressionCacheEntry CreateCall<T>(string methodName, Expression node, IEnumerable<Func<CodeExpression>> arguments)
        {
            // Passes T as the single type argument, producing Expression.Name<T>(...).
            return this.CreateCall(methodName, node, arguments, typeof(T));
        }

        /// <summary>
        /// Creates a expression to a call on the <see cref="Expression"/> class,
        /// eg. <code>Expression.AddChecked(arg0, arg1)</code>, which creates an
        /// expression parameter.
        /// </summary>
        /// <param name="methodName">The name of the <see cref="Expression"/>
        /// method to call.</param>
        /// <param name="node">The <see cref="Expression"/> node the call is representing.</param>
        /// <param name="arguments">The arguments to parse to the method.</param>
        /// <param name="typeParameters">The type parameters to use on the
        /// statement..</param>
        /// <returns>The call expression.</returns>
        private ExpressionCacheEntry CreateCall(string methodName, Expression node, IEnumerable<Func<CodeExpression>> arguments, params Type[] typeParameters)
        {
            CodeMethodReferenceExpression method;
            if (typeParameters == null || typeParameters.Length == 0)
            {
                method = new CodeMethodReferenceExpression(
                    new CodeTypeReferenceExpression(typeof(Expression)),
                    methodName);
            }
            else
            {
                method = new CodeMethodReferenceExpression(
                    new CodeTypeReferenceExpression(typeof(Expression)),
                    methodName,
                    typeParameters.Select(t => new CodeTypeReference(t)).ToArray());
            }
            // The node must already be registered, or the lookup throws. Its entry holds an empty
            // CodeMethodInvokeExpression that is filled in place here, so a declaration statement
            // that already holds that object shows the finished call when the statements are
            // written.
            ExpressionCacheEntry entry = this.expressionCache[node];
            CodeMethodInvokeExpression expression = (CodeMethodInvokeExpression)entry.CodeExpression;
            expression.Method = method;
            // Argument builders run here in list order, so declarations for hoisted children are
            // added to statements during this call. Each builder runs once, since this is the only
            // place the list is enumerated.
            expression.Parameters.AddRange(arguments.Select(e => e()).ToArray());
            return entry;
        }

        /// <summary>
        /// Registers the specified node in the cache.
        /// </summary>
        /// <param name="node">The node for which a cache entry is to be registered.</param>
        /// <param name="preferredName">The preferred variable name for the node.</param>
        private void RegisterExpression(object node, string preferredName = "subExpression")
        {
            // Each registration starts the count at one and takes a fresh unique name even if the
            // entry is later inlined, so generated names can skip numbers.
            ExpressionCacheEntry entry = new ExpressionCacheEntry(
                this,
                node.GetType(),
                new CodeMethodInvokeExpression(),
                this.CreateSafeName(preferredName));
            // Overwrites any earlier entry for the key; callers register only after a cache miss.
            this.expressionCache[node] = entry;
        }

        /// <summary>
        /// Registers the specified node in the cache.
        /// </summary>
        /// <param name="node">The node for which a cache entry is to be registered.</param>
        /// <param name="subExpression">The expression representing the property or
        /// variable containing the node.</param>
        /// <param name="preferredName">The preferred variable name for the node.</param>
        private void RegisterExpression(object node, CodeExpression subExpression, string preferredName = "subExpression")
        {
            // Used for MethodInfo keys, whose code is a prebuilt reflection lookup that is used as
            // given.
            ExpressionCacheEntry entry = new ExpressionCacheEntry(
                this,
                node.GetType(),
                subExpression,
                this.CreateSafeName(preferredName));
            this.expressionCache[node] = entry;
        }

        /// <summary>
        /// Creates a method expression which fetches the supplied method via
        /// reflection and stores it in a variable.
        /// </summary>
        /// <param name="method">The method for which a method expression is to be generated.</param>
        /// <returns>The generated expression.</returns>
        private CodeExpression CreateMethodFetcher(MethodInfo method)
        {
            // Looks the method up by name and exact parameter types, for example
            // typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) }),
            // so overloads are told apart.
            var parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
            CodeTypeOfExpression typeExpression = new CodeTypeOfExpression(method.DeclaringType);
            List<CodeExpression> arguments = new List<CodeExpression>();
            arguments.Add(new CodePrimitiveExpression(method.Name));
            arguments.Add(
                new CodeArrayCreateExpression(
                    typeof(Type),
                    parameters.Select(p => new CodeTypeOfExpression(p)).ToArray()));
            return new CodeMethodInvokeExpression(typeExpression, "GetMethod", arguments.ToArray());
        }

        /// <summary>
        /// Creates a variable name which does not collide with other, already defined,
        /// variable names.
        /// </summary>
        /// <param name="name">The base name for the variable</param>
        /// <returns>A safe name for the variable.</returns>
        private string CreateVariableName(string name)
        {
            // Lowercases only the first character: Contains plus MethodInfo gives
            // containsMethodInfo.
            name = name.Substring(0, 1).ToLower() + name.Substring(1);
            return this.CreateSafeName(name);
        }

        /// <summary>
        /// Adds the specified name to the internal identifier name library,
        /// modifying in the process if need be, to avoid naming collisions.
        /// </summary>
        /// <param name="preferredName">The name of the variable.</param>
        /// <returns>A safe name for the identifier.</returns>
        private string CreateSafeName(string preferredName)
        {
            // HashSet.Add returns false when the name is taken; suffixes 1, 2 and so on are then
            // tried until one is free, for example subExpression, subExpression1, subExpression2.
            if (this.identifiers.Add(preferredName))
            {
                return preferredName;
            }
            int count = 1;
            while (!this.identifiers.Add(preferredName + count))
                count++;
            return preferredName + count;
        }

        /// <summary>
        /// There is one entry per visited node or MethodInfo. When the code is built, its reference
        /// count decides whether the entry is inlined or hoisted.
        /// </summary>
        private sealed class ExpressionCacheEntry
        {
            /// <summary>
            /// Runtime type of the key, used to type the hoisted local via FindPublicType.
            /// </summary>
            private readonly Type expressionType;
            private ExpressionCodeGenerator codeGenerator;
            private string name;
            private CodeExpression optimizedCodeExpression;
            /// <summary>
            /// One for the first sighting; each cache hit adds one through AddReference.
            /// </summary>
            private int referenceCount;

            public ExpressionCacheEntry(
                ExpressionCodeGenerator codeGenerator,
                Type expressionType,
                CodeExpression codeExpression,
                string name)
            {
                this.name = name;
                this.codeGenerator = codeGenerator;
                this.expressionType = expressionType;
                this.CodeExpression = codeExpression;
                this.referenceCount = 1;
            }

            public CodeExpression CodeExpression { get; private set; }

            public CodeExpression OptimizedCodeExpression
            {
                get
                {
                    // Reached once: the expression itself is returned and appears inline in its
                    // parent.
                    if (this.referenceCount == 1)
                    {
                        return this.CodeExpression;
                    }
                    // The first request with more than one reference declares a local initialized
                    // with the expression, typed with the nearest public type of the key's runtime
                    // type. Every later request returns a reference to that local, so the
                    // expression is evaluated once in the generated code.
                    if (this.optimizedCodeExpression == null)
                    {
                        this.optimizedCodeExpression = new CodeVariableReferenceExpression(this.name);
                        this.codeGenerator.statements.Add(
                            new CodeVariableDeclarationStatement(
                                new CodeTypeReference(ExpressionCodeGenerator.FindPublicType(this.expressionType)),
                                this.name,
                                this.CodeExpression));
                    }
                    return this.optimizedCodeExpression;
                }
            }

            public void AddReference()
            {
                this.referenceCount++;
            }
        }
    }
}
