// The test project reaches the program's internal classes (the build's own assembly attribute).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ShackAssistant.Tests")]
