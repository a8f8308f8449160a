-- Stand-in for the Windows updater agent, which is not part of this code: it writes the agent's
-- heartbeat as the agent does each minute (UTC time, protocol 2, the one that supports manual updates).
UPDATE dbo.WebUpdatePolicy SET LastAgentAt=SYSUTCDATETIME(), AgentProtocol=2 WHERE Id=1;
