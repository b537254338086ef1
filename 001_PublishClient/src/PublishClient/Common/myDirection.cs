/*
 * Names three traffic directions: all, inBound and outBound.
 */
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;

namespace PublishClient.Common
{
    public enum myDirection
    {
        all,
        inBound,
        outBound
    }
}
