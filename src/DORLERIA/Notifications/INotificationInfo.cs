/*
 * Declares a notification identified by kind and instance, with content, event time, header, body,
 * actions, capture flag, receipt status and untyped parameters.
 */
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using System;

namespace DORLERIA.Notifications {
  public interface INotificationInfo {
    string Kind { get; }
    string Instance { get; }
    string Content { get; }
    DateTime EventTime { get; }
    string Header { get; }
    string Body { get; }
    string Actions { get; }
    bool ShouldCapture { get; }
    NotificationReceiptStatus Status { get; }
    object Parameters { get; }
  }
}
