/*
 * The enhancer's output styles; Soft is the only one defined.
 */
namespace SydeZo.Shared.Clients.Api.Models;

public enum EnhancerOutput
{
    Soft
}
