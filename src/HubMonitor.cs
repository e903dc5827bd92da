/*
 * Groups one monitor's power and wake state, render count, station and canvas objects.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RiskHub;

public sealed class HubMonitor
{
  public HubMonitorPower Power;
  public bool Awake, Sleeping;
  public int RenderCount;
  public Station Station;
  public Canvas Canvas;
  public GraphicRaycaster Raycaster;
  public RectTransform Content;
  public CanvasGroup Group;
}
