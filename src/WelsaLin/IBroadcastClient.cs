/*
 * Asynchronously fetches broadcast sequence data for a given numeric user ID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;



namespace WelsaLin { 
internal interface IBroadcastClient {
    
    Task<BroadcastSequence> GetBroadcastSequences(ulong userId);
}
}
