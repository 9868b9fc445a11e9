/*
 * Throws InvalidOperationException unless one of the first three callers outside this assembly
 * carries one of two fixed public key tokens.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;

namespace BRIRONO.DormeRo.Client.Platform.Shared {
    static class Validate {
        /// <summary>
        /// Keeping VC out of line keeps its own frame on the stack, which StackTrace(1) then skips.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void VC() {
            try {
                StackTrace st = new StackTrace(1);
                Assembly current = Assembly.GetExecutingAssembly();
                // f walks every frame while i counts only frames from other assemblies, so the
                // search stops after three foreign callers or at the end of the stack.
                for (int i = 0, f = 0; i < 3 && f < st.FrameCount; f++) {
                    StackFrame sf = st.GetFrame(f);
                    Assembly caller = sf.GetMethod().DeclaringType.Assembly;
                    if (caller != current) {
                        i++;
                        var tok = caller.GetName().GetPublicKeyToken();
                        // Assemblies without a strong name have an empty token and cannot match.
                        if (tok != null && tok.Length == 8) {
                            if ((tok[0] == 0x0e && tok[1] == 0x2b && tok[2] == 0x85 && tok[3] == 0x89 && tok[4] == 0xfd && tok[5] == 0xcb && tok[6] == 0x48 && tok[7] == 0x10)
                                || (tok[0] == 0x77 && tok[1] == 0x62 && tok[2] == 0x33 && tok[3] == 0xcf && tok[4] == 0x22 && tok[5] == 0x1f && tok[6] == 0xfe && tok[7] == 0xdf)
                                ) {
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // Reached both when no frame matches and when any step throws, since the catch
            // swallows the exception.
            throw new InvalidOperationException("The calling assembly is not permitted to use this function.");
        }
    }
}
