global using nfloat = System.Runtime.InteropServices.NFloat;
