-- Sample changes for the incremental index: a new work order, an asset renamed, an asset deleted, each with its
-- DBChangeLog rows (WORKSTAT changes name a column of vSearchColumns$Workstat).
INSERT INTO TASKS (WOID, SUMMARY, REQUESTOR, TECHNICIAN, TYPE, STATUS, OPEN_DATE) VALUES (102, 'Replace monitor cable', 'Carol King', 'Dana Lee', 'Hardware', 'Open', '2026-12-01 08:00:00');
INSERT INTO DBChangeLog VALUES (1, 'TASKS', 102, 'I', 'SUMMARY');
UPDATE WORKSTAT SET WS_NAME = 'SALES-LT09' WHERE WS_NUM = 2;
INSERT INTO DBChangeLog VALUES (2, 'WORKSTAT', 2, 'U', 'WS_NAME');
DELETE FROM WORKSTAT WHERE WS_NUM = 3;
INSERT INTO DBChangeLog VALUES (3, 'WORKSTAT', 3, 'D', 'WS_NAME');
