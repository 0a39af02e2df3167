namespace Security.Interfaces
{
}
