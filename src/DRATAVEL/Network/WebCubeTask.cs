namespace DRATAVEL.Network
{
  using System;
  using System.IO;
  using global::Serialization.S4450;
  using DRATAVEL.Serialization;

  /// <summary>
  /// CUBE web API call whose request and reply are DTOs in the binary format the client posts
  /// (content type x-application/dratavel): APIRequest is read from the request body, APIResult is
  /// written to the reply when the call completes without error.
  /// </summary>
  public abstract class WebCubeTask<Q, R> : WebTask
  {
    public const string ContentType = "x-application/dratavel";

    private readonly Lazy<Q> _request;

    protected Q APIRequest => _request.Value;

    protected R APIResult { get; set; }

    protected ICUBEBinarySerializer Serializer { get; } = DRATAVELFactory.GetSerializer();

    protected WebCubeTask(WebCallContext cc) : base(cc)
    {
      _request = new Lazy<Q>(ReadRequest);
    }

    protected override bool OnBegin()
    {
      _ = APIRequest;
      return true;
    }

    private Q ReadRequest()
    {
      using (MemoryStream buffer = new MemoryStream())
      {
        Request.InputStream.CopyTo(buffer);
        buffer.Position = 0;
        return Serializer.DeserializeFromStream<Q>(buffer);
      }
    }

    public override void SetComplete(Exception error)
    {
      if (error == null)
      {
        try
        {
          byte[] content = Serializer.SerializeToArray(APIResult);
          Response.StatusCode = 200;
          Response.ContentType = ContentType;
          Response.OutputStream.Write(content, 0, content.Length);
        }
        catch (Exception ex)
        {
          error = ex;
        }
      }

      base.SetComplete(error);
    }
  }
}
