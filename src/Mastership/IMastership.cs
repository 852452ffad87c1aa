/*
 * Groups mastership resources into Cfg, Motion and Rapid domains; an implementation hands out an
 * enumerator over all resources, or the one resource of a given domain.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Mastership
{
  using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid;
  using System.Collections;
  using System.Collections.Generic;

  public enum MastershipResourceDomain
  {
    Cfg,
    Motion,
    Rapid
  }

  public interface IMastership
  {
    IEnumerator<MastershipResource> MastershipResources { get; }

    MastershipResource GetResourceDomain(MastershipResourceDomain domain);
  }
}
