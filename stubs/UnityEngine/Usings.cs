// Stand-in for the Unity engine: namespaces every file of the stand-in uses.
global using System;
global using System.Collections;
global using System.Collections.Generic;
global using System.IO;
global using System.Reflection;
global using System.Text;
global using System.Threading;
