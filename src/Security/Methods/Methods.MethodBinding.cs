using Security.Interfaces;
using Security.Interfaces.Algorithms;
using Security.Interfaces.Authentication;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Protection;

namespace Security.Methods
{
}
