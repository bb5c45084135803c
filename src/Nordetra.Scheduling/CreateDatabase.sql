CREATE TABLE ScheduledTask (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Enabled bit NOT NULL,
    Name nvarchar(255) NOT NULL,
    TaskType int NOT NULL,
    StartTime datetime NOT NULL,
    NextScheduledTime datetime NOT NULL,
    Period bigint NOT NULL,
    QueuedTask bit NOT NULL
)
GO
CREATE TABLE ScheduledTaskRun (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    ScheduledTaskId uniqueidentifier NOT NULL,
    TimeScheduled datetime NOT NULL,
    TimeStarted datetime NULL,
    TimeCompleted datetime NULL,
    NodeName nvarchar(255) NULL,
    Status int NOT NULL,
    StatusText nvarchar(max) NULL
)
GO
CREATE INDEX IX_ScheduledTaskRun_ScheduledTaskId ON ScheduledTaskRun (ScheduledTaskId)
GO
CREATE PROCEDURE ScheduledTask_Create
    @id uniqueidentifier, @name nvarchar(255), @taskType int, @startTime datetime, @period bigint, @queuedTask bit
AS
    INSERT INTO ScheduledTask (Id, Enabled, Name, TaskType, StartTime, NextScheduledTime, Period, QueuedTask)
    VALUES (@id, 1, @name, @taskType, @startTime, @startTime, @period, @queuedTask)
GO
CREATE PROCEDURE ScheduledTask_UpdatePeriod @id uniqueidentifier, @period bigint
AS
    UPDATE ScheduledTask SET Period = @period WHERE Id = @id
GO
CREATE PROCEDURE ScheduledTask_UpdateNextScheduledTime @id uniqueidentifier, @nextScheduledTime datetime
AS
    UPDATE ScheduledTask SET NextScheduledTime = @nextScheduledTime WHERE Id = @id
GO
CREATE PROCEDURE ScheduledTask_UpdateEnabled @id uniqueidentifier, @enabled bit
AS
    UPDATE ScheduledTask SET Enabled = @enabled WHERE Id = @id
GO
CREATE PROCEDURE ScheduledTask_Delete @id uniqueidentifier
AS
    DELETE FROM ScheduledTaskRun WHERE ScheduledTaskId = @id;
    DELETE FROM ScheduledTask WHERE Id = @id
GO
CREATE PROCEDURE ScheduledTask_Get @Id uniqueidentifier = NULL
AS
    SELECT * FROM ScheduledTask WHERE @Id IS NULL OR Id = @Id
GO
CREATE PROCEDURE ScheduledTask_GetTasksToSchedule @scanTime datetime
AS
    SELECT * FROM ScheduledTask
    WHERE QueuedTask = 1 AND Enabled = 1 AND StartTime <= @scanTime AND NextScheduledTime <= @scanTime
GO
CREATE PROCEDURE ScheduledTask_GetByType @taskType int
AS
    SELECT * FROM ScheduledTask WHERE TaskType = @taskType
GO
CREATE PROCEDURE ScheduledTask_GetByQueuedTask @queuedTask bit
AS
    SELECT * FROM ScheduledTask WHERE QueuedTask = @queuedTask
GO
CREATE PROCEDURE ScheduledTask_IsRunning @Id uniqueidentifier
AS
    SELECT COUNT(*) FROM ScheduledTaskRun WHERE ScheduledTaskId = @Id AND Status = 0
GO
CREATE PROCEDURE ScheduledTask_AquireAppLock @Resource nvarchar(255)
AS
    DECLARE @result int;
    EXEC @result = sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 0;
    SELECT @result
GO
CREATE PROCEDURE ScheduledTaskRun_Create
    @id uniqueidentifier, @scheduledTaskId uniqueidentifier, @timeScheduled datetime, @timeStarted datetime,
    @timeCompleted datetime, @nodeName nvarchar(255), @status int, @statusText nvarchar(max)
AS
    INSERT INTO ScheduledTaskRun (Id, ScheduledTaskId, TimeScheduled, TimeStarted, TimeCompleted, NodeName, Status, StatusText)
    VALUES (@id, @scheduledTaskId, @timeScheduled, @timeStarted, @timeCompleted, @nodeName, @status, @statusText)
GO
CREATE PROCEDURE ScheduledTaskRun_Update
    @id uniqueidentifier, @timeCompleted datetime, @timeStarted datetime, @nodeName nvarchar(255), @status int, @statusText nvarchar(max)
AS
    UPDATE ScheduledTaskRun
    SET TimeCompleted = @timeCompleted, TimeStarted = @timeStarted, NodeName = @nodeName, Status = @status, StatusText = @statusText
    WHERE Id = @id
GO
CREATE PROCEDURE ScheduledTaskRun_Delete @id uniqueidentifier
AS
    DELETE FROM ScheduledTaskRun WHERE Id = @id
GO
CREATE PROCEDURE ScheduledTaskRun_Get @scheduledTaskRunId uniqueidentifier
AS
    SELECT * FROM ScheduledTaskRun WHERE Id = @scheduledTaskRunId
GO
CREATE PROCEDURE ScheduledTaskRun_GetByTaskId @scheduledTaskId uniqueidentifier
AS
    SELECT * FROM ScheduledTaskRun WHERE ScheduledTaskId = @scheduledTaskId ORDER BY TimeScheduled DESC
GO
CREATE PROCEDURE ScheduledTaskRun_GetLast @scheduledTaskId uniqueidentifier, @node nvarchar(255)
AS
    SELECT * FROM ScheduledTaskRun WHERE ScheduledTaskId = @scheduledTaskId AND NodeName = @node ORDER BY TimeScheduled DESC
GO
CREATE PROCEDURE ScheduledTaskRun_GetLastSuccessful @scheduledTaskId uniqueidentifier
AS
    SELECT * FROM ScheduledTaskRun WHERE ScheduledTaskId = @scheduledTaskId AND Status = 1 ORDER BY TimeCompleted DESC
GO
CREATE PROCEDURE ScheduledTaskRun_CancelPrevious
    @scheduledTaskId uniqueidentifier, @currentScheduledTaskRunId uniqueidentifier, @previousToUtc datetime
AS
    UPDATE ScheduledTaskRun
    SET Status = 3, TimeCompleted = GETUTCDATE(), StatusText = 'Run was cancelled because a later run started executing.'
    WHERE ScheduledTaskId = @scheduledTaskId AND Id <> @currentScheduledTaskRunId AND Status = 0 AND TimeScheduled < @previousToUtc
GO
CREATE PROCEDURE ScheduledTaskRun_Cleanup @deleteTaskRunsBefore datetime
AS
    DELETE FROM ScheduledTask WHERE Period = 0 AND Id IN (
        SELECT ScheduledTaskId FROM ScheduledTaskRun WHERE TimeCompleted IS NOT NULL AND TimeCompleted < @deleteTaskRunsBefore);
    DELETE FROM ScheduledTaskRun WHERE TimeCompleted IS NOT NULL AND TimeCompleted < @deleteTaskRunsBefore
GO
CREATE PROCEDURE ScheduledTaskRuns_List
AS
    SELECT * FROM ScheduledTaskRun
GO
