// Callers in other namespaces name these messages as NewMvvmAction.X (with only `using LorraRex.Util;`),
// which needs this alias to resolve to the namespace.
global using NewMvvmAction = LorraRex.Util.NewMvvmAction;
