// Part of the stand-in for the obfuscator's hidden-string decoder (see dbzi.cs): callers write
// `__Internals.dbzi.ro9grkz0(...)` with only `using CommunityToolkit.Mvvm.Messaging;`, which does not
// import the nested namespace; this alias lets those call sites stay as they are.
global using __Internals = CommunityToolkit.Mvvm.Messaging.__Internals;
