using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("OfficeExcel.Tests")]
