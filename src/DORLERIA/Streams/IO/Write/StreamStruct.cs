using System.Diagnostics.Contracts;
using System.Security.Cryptography;
using DORLERIA.Streams;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.Abstract;

using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.IO.Write
{
}
