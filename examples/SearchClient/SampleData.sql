-- Sample records for the example: three assets with components and two work orders.
INSERT INTO WORKSTAT (WS_NUM, WS_NAME, WS_USER, WS_LOCATION, WS_DEPT, WS_PURCHASED) VALUES (1, 'ACCT-PC01', 'Alice Moore', 'Boston', 'Accounting', '2023-03-01 00:00:00');
INSERT INTO WORKSTAT (WS_NUM, WS_NAME, WS_USER, WS_LOCATION, WS_DEPT, WS_PURCHASED) VALUES (2, 'SALES-LT07', 'Bob Price', 'Chicago', 'Sales', '2024-06-15 00:00:00');
INSERT INTO WORKSTAT (WS_NUM, WS_NAME, WS_USER, WS_LOCATION, WS_DEPT, WS_PURCHASED) VALUES (3, 'HR-PC02', 'Carol King', 'Boston', 'Human Resources', NULL);
INSERT INTO WORKSTATION_COMPONENT VALUES (1, 1, 'Memory', 'Total RAM', '16 GB', 1);
INSERT INTO WORKSTATION_COMPONENT VALUES (2, 2, 'Printer', 'Default printer', 'LaserJet 4000', 1);
INSERT INTO WORKSTATION_COMPONENT VALUES (3, 2, 'Printer', 'Default printer', 'DeskJet 500', 0);
INSERT INTO TASKS (WOID, SUMMARY, REQUESTOR, TECHNICIAN, TYPE, STATUS, OPEN_DATE) VALUES (100, 'Printer jams on tray 2', 'Bob Price', 'Dana Lee', 'Hardware', 'Open', '2026-11-02 09:30:00');
INSERT INTO TASKS (WOID, SUMMARY, REQUESTOR, TECHNICIAN, TYPE, STATUS, OPEN_DATE) VALUES (101, 'Install accounting software on ACCT-PC01', 'Alice Moore', 'Dana Lee', 'Software', 'Closed', '2026-11-05 14:00:00');
INSERT INTO LOCALIZED_COLUMN_VALUE VALUES ('TASKS', 'TYPE', 100, 'fr-FR', 'Materiel');
INSERT INTO LOCALIZED_COLUMN_VALUE VALUES ('TASKS', 'TYPE', 101, 'fr-FR', 'Logiciel');
