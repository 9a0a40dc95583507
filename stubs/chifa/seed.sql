-- Demonstration rows for the CHIFA stand-in: code PS 0999999999 and NSS of the 9 series, as
-- EnregistreurDemonstration requires. Dates follow the day the seed is loaded.
insert into parametre values ('Pharmacie de démonstration', '0999999999', '4.2.1', 42, 10004, 5,
    now() - interval '10 days', now() - interval '400 days', now() - interval '2 days',
    now() - interval '3 days', now() - interval '20 days', now() - interval '100 days');

insert into beneficiaire values
    ('900000000011', '00', 'BENALI', 'Karim'), ('900000000011', '01', 'BENALI', 'Samia'),
    ('900000000022', '00', 'HADDAD', 'Yacine'), ('900000000033', '00', 'MEZIANE', 'Fatima'),
    ('900000000044', '00', 'SAIDI', 'Omar'), ('900000000055', '00', 'TOUATI', 'Nadia');
insert into attestation_mc values
    ('900000000011', '00', current_date + 12, true, false, 'M', current_date + 200, 'MUT01', 100, '14/03/1956'),
    ('900000000011', '01', current_date + 45, false, false, 'F', null, null, 80, '02/11/1988'),
    ('900000000022', '00', current_date + 300, true, false, 'M', null, null, 100, '1949'),
    ('900000000033', '00', current_date - 5, false, true, 'F', null, null, 80, '2019-06-21'),
    ('900000000044', '00', current_date + 150, false, false, 'M', current_date - 30, 'MUT02', 80, '30/01/1972'),
    ('900000000055', '00', current_date + 90, true, false, 'F', null, null, 100, '05/05/1961');
insert into mutualiste_radie values ('900000000044');

insert into forme values ('CPR', 'Comprimé'), ('GEL', 'Gélule'), ('SIR', 'Sirop'), ('INH', 'Inhalateur');
insert into specialite values ('01', 'Médecine générale'), ('02', 'Cardiologie'),
    ('03', 'Pédiatrie'), ('04', 'Endocrinologie');
insert into medicament values
    ('01A001', 'DOLIPRANE', '500 MG', 'MG', 'B/16', 'CPR', 'PARACETAMOL', 'D001', 25.00, 80, 'O', null, 'N', 'Laboratoire A', null),
    ('01A002', 'PARALGAN', '500 MG', 'MG', 'B/20', 'CPR', 'PARACETAMOL', 'D001', 25.00, 80, 'O', null, 'O', 'Laboratoire B', null),
    ('01A003', 'DOLIPRANE', '2.4 %', '%', 'FL/100ML', 'SIR', 'PARACETAMOL', 'D001', 110.00, 80, 'O', null, 'N', 'Laboratoire A', null),
    ('02B001', 'AMLOR', '5 MG', 'MG', 'B/30', 'GEL', 'AMLODIPINE', 'D002', 310.00, 100, 'O', null, 'N', 'Laboratoire C', 'Traitement chronique'),
    ('02B002', 'AMLODIPINE', '5 MG', 'MG', 'B/30', 'GEL', 'AMLODIPINE', 'D002', 310.00, 100, 'O', null, 'O', 'Laboratoire D', null),
    ('03C001', 'GLUCOPHAGE', '850 MG', 'MG', 'B/30', 'CPR', 'METFORMINE', 'D003', 180.00, 100, 'O', null, 'N', 'Laboratoire E', null),
    ('04D001', 'AUGMENTIN', '1 G', 'G', 'B/12', 'CPR', 'AMOXICILLINE + ACIDE CLAVULANIQUE', 'D004', 520.00, 80, 'O', 'II', 'N', 'Laboratoire F', null),
    ('05E001', 'VENTOLINE', '100 MCG', 'MCG', 'FL/200 DOSES', 'INH', 'SALBUTAMOL', 'D005', 290.00, 80, 'N', null, 'N', 'Laboratoire G', null);
insert into medic_demuni values ('05E001');

insert into bordereau values
    ('B0001', 'C', null, current_date - 200, '16000'), ('B0002', 'C', null, current_date - 100, '80900'),
    ('B0003', 'C', 41250.00, current_date - 40, '16000'), ('B0004', 'O', null, null, '16000'),
    ('B0005', 'C', 979000.00, current_date - 500, '16000');

-- Sixty invoices, one every four days back from yesterday, then three of today.
insert into facture
select 'F' || lpad(g::text, 5, '0'), current_date - g * 4 + interval '10 hours',
       (array['900000000011', '900000000011', '900000000022', '900000000033', '900000000044'])[g % 5 + 1],
       (array['00', '01', '00', '00', '00'])[g % 5 + 1],
       case when g * 4 > 200 then 'B0001' when g * 4 > 100 then 'B0002'
            when g * 4 > 40 then 'B0003' else 'B0004' end,
       800 + (g * 37) % 900, 200 + (g * 13) % 150, (g % 3) * 50, 50,
       (array['01', '02', '03', '04'])[g % 4 + 1], case when g % 17 = 0 then 'A' else 'S' end,
       (array['Dr BOUZID', ' Dr Bouzid', 'Dr KHELIL', 'Dr AMRANI'])[g % 4 + 1]
  from generate_series(1, 60) g;
insert into facture values
    ('F10001', current_date + interval '9 hours', '900000000011', '00', null, 1250.00, 310.00, 0, 50, '02', 'S', 'Dr KHELIL'),
    ('F10002', current_date + interval '10 hours', '900000000022', '00', null, 640.00, 160.00, 50, 50, '01', 'S', 'Dr BOUZID'),
    ('F10003', current_date + interval '11 hours', '900000000033', '00', null, 380.00, 95.00, 0, 50, '03', 'S', 'Dr AMRANI');
-- A paid bordereau of eleven hundred invoices: its detail outweighs a relay message.
insert into facture
select 'F3' || lpad(g::text, 4, '0'), current_date - 520 + interval '9 hours', '900000000044', '00', 'B0005',
       890.00, 0, 0, 50, '01', 'S', 'Dr BOUZID'
  from generate_series(1, 1100) g;

-- One to three lines per invoice; the cardiology and diabetes lines last ninety days.
insert into detail_fact
select f.num_fact, m.num_enr, 1 + l % 2, m.tarif_ref, m.tarif_ref * (1 + l % 2),
       m.tarif_ref * (1 + l % 2) * m.taux / 100, m.tarif_ref * (1 + l % 2) * (100 - m.taux) / 100,
       m.remboursable = 'O', case when m.code_dci in ('D002', 'D003') then 90 else 7 end,
       case when m.code_forme = 'SIR' then '1 cuillère 3 fois par jour' else '1 comprimé matin et soir' end
  from facture f
  cross join generate_series(0, 2) l
  join medicament m on m.num_enr = (array['02B001', '03C001', '01A001', '04D001', '01A003', '02B002', '05E001'])
       [(length(f.num_fact) + ascii(right(f.num_fact, 1)) + l * 3) % 7 + 1]
 where l <= ascii(right(f.num_fact, 1)) % 3;

-- Two chronic treatments of one patient: one to renew within the week, one already overdue.
insert into facture values
    ('F20001', current_date - 85 + interval '9 hours', '900000000055', '00', 'B0003', 310.00, 0, 0, 50, '02', 'S', 'Dr KHELIL'),
    ('F20002', current_date - 110 + interval '9 hours', '900000000055', '00', 'B0002', 180.00, 0, 0, 50, '04', 'S', 'Dr AMRANI');
insert into detail_fact values
    ('F20001', '02B001', 1, 310.00, 310.00, 310.00, 0, true, 90, '1 gélule le matin'),
    ('F20002', '03C001', 1, 180.00, 180.00, 180.00, 0, true, 90, '1 comprimé matin et soir');

insert into facture_cm values
    ('F00005', current_date - 20, null, 'CM-2026-101', 0, null, '900000000011', '00', 1105.00, 885.00),
    ('F00006', current_date - 24, current_date - 10, 'CM-2026-102', 1, null, '900000000011', '01', 1322.00, 1072.00),
    ('F00007', current_date - 28, current_date - 6, 'CM-2026-103', 2, 'Quantité au-delà de la posologie', '900000000022', '00', 1209.00, 959.00),
    ('F00008', current_date - 32, current_date - 3, 'CM-2026-104', 3, 'Indication hors nomenclature', '900000000033', '00', 1146.00, 896.00);
insert into detail_fact_cm values
    ('F00005', '04D001', 2, null, null, 520.00, 1040.00, null),
    ('F00006', '02B001', 1, 1, 0, 310.00, 310.00, 'Accord'),
    ('F00007', '02B001', 2, 1, 1, 310.00, 620.00, 'Accord partiel'),
    ('F00007', '01A001', 1, 1, 0, 25.00, 25.00, 'Accord'),
    ('F00008', '04D001', 2, 0, 2, 520.00, 1040.00, 'Rejet');

insert into rupture_stock values ('04D001', now() - interval '5 days', false, null),
    ('02B001', now() - interval '12 days', true, null), ('01A001', now() - interval '30 days', false, now() - interval '20 days');
insert into ln values ('1234567890'), ('2345678901'), ('3456789012');
