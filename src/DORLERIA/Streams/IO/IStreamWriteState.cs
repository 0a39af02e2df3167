using System.Security.Cryptography;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams.IO
{
}
