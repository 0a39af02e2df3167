namespace MIF.Monitor
{
}
