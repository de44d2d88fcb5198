-- Stand-in for the data of a small store in the Gestores ERP database: three branches (1 active,
-- 2 active with a malformed CNPJ and sharing branch 1's catalog, 3 inactive), the seg_tabela
-- sequence rows, a MixFiscal token for branch 1 only, a few products. Loaded by up.sh after schema.sql.
-- Each part appends its own block below, headed by a comment naming the part.

-- == Base (issue 4) ==
-- regime_tributario '2' (Lucro Real) on every branch: the ICMS/PIS return path refuses to write a
-- catalog that branches 1 and 2 share until their regime is known and equal (CRT 3 names none).
insert into cad_filiais (cod_filial, fantasia, razao_social, cnpj, cidade, uf, cod_municipio, regime_tributario,
    crt, perfil_sped_fiscal, tipo_atividade, insc_estadual, logradouro, numero, bairro, sit) values
(1, 'Mercado Centro', 'Mercado Exemplo Ltda', '12.345.678/0001-95', 'Campinas', 'SP', '3509502', '2', '3', 'A', '1',
    '244123456119', 'Rua das Flores', '100', 'Centro', 'A'),
(2, 'Mercado Bairro', 'Mercado Exemplo Ltda', '12.345.678/0002', 'Campinas', 'SP', '3509502', '2', '3', 'A', '1',
    '244123457117', 'Avenida Brasil', '2500', 'Jardim', 'A'),
(3, 'Deposito Antigo', 'Mercado Exemplo Ltda', '12.345.678/0003-57', 'Campinas', 'SP', '3509502', '2', '3', 'A', '1',
    '244123458115', 'Rua do Porto', '7', 'Industrial', 'I');

insert into cad_filiais_compartilhar_dados (cod_filial, filial_comp, sit) values (1, 2, 'A');

-- Sequence rows: catalog tables for cadastro branch 1 (branch 2 registers there); fiscal-entry
-- tables for both operating branches. seq is the last code used.
insert into seg_tabela (cod_filial, tabela, seq)
select 1, t.tabela, 0
from (values ('est_produto'), ('est_produto_foto'), ('est_grupo'), ('est_subgrupo'), ('est_marca'), ('cad_unidade'),
    ('est_produto_preco'), ('est_estoque'), ('cal_icms'), ('cal_icms_uf'), ('calc_icms_ecf'), ('fis_figura'),
    ('fis_codigo_beneficio'), ('cal_ibs_cbs'), ('cal_ibs_cbs_nfe'), ('cal_ibs_cbs_nfce')) as t(tabela);
insert into seg_tabela (cod_filial, tabela, seq)
select f.cod_filial, t.tabela, 0
from (values (1), (2)) as f(cod_filial)
cross join (values ('mv_nota_entrada'), ('mv_nota_entrada_itens'), ('est_movimentacao'), ('mv_nota_entrada_rentabilidade'),
    ('mv_perda'), ('mv_perda_item'), ('est_movimentacao_transferencia'), ('mv_nota_entrada_faturamento'),
    ('ctp_documento'), ('ctp_custo_rateio'), ('mv_nota_entrada_rateio_custo'), ('import_produto'),
    ('est_fornecedor')) as t(tabela);
update seg_tabela set seq = 3 where cod_filial = 1 and tabela = 'est_produto';

insert into tab_configuracao (cod_filial, token_mix_fiscal) values
(1, 'mixfiscal-token-filial-1'),
(2, '   ');

insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, cod_barra, cbarra, eantrib, ncm, cest,
    participa_lei_224_2025, preco_venda, preco_compra, preco_custo, preco_custo_medio, custo_contabil,
    usa_rentabilidade, tipo_rentabilidade, usa_grade, usa_serial, controla_lote, usa_combustivel,
    possui_quebra_perda, percentual_perda, adicionar_perda_estoque, sit, inativo) values
(100001, 1, 1, 'ARROZ TIPO 1 5KG', '7891000100103', '7891000100103', '7891000100103', '10063021', null,
    'N', 27.90, 19.50, 19.50, 19.50, 19.50, 'N', 'P', 'N', 'N', 'N', 'N', 'N', 0, 'N', 'A', 'N'),
(100002, 1, 2, 'FEIJAO CARIOCA 1KG', '7891000200209', '7891000200209', '7891000200209', '07133319', null,
    'N', 8.49, 5.80, 5.80, 5.80, 5.80, 'N', 'P', 'N', 'N', 'N', 'N', 'N', 0, 'N', 'A', 'N'),
(100003, 1, 3, 'REFRIGERANTE COLA 2L', '7891000300305', '7891000300305', '7891000300305', '22021000', '0300700',
    'N', 10.99, 6.90, 6.90, 6.90, 6.90, 'N', 'P', 'N', 'N', 'N', 'N', 'N', 0, 'N', 'A', 'S');
-- == end of base block ==

-- == Catalog bridge (issue 8): two brands and one tax setup (ICMS 18%, PIS/COFINS 01) of branch 1's
-- catalog, linked to the rice; the sequences count them. ==
insert into est_marca (id_marca, cod_marca, cod_filial, desc_marca, sit) values
(100001, 1, 1, 'TIO GRAO', 'A'),
(100002, 2, 1, 'BOA SAFRA', 'A');
insert into cal_icms (id_calc_icms, cod_calc_icms, cod_filial, desc_calc_icms, cenario_mix, sit) values
(11, 1, 1, 'ICMS CST 000 18%', 'MonitorFiscal', 'A');
insert into cal_icms_uf (id_calc_uf, cod_calc_uf, id_calc_icms, cod_filial, uf_origem, uf_destino, cfop, tipo, cst, aliq_icms, sit) values
(11, 1, 11, 1, 'SP', 'SP', '5102', 'V', '000', 18, 'A');
insert into fis_figura (id_figura, cod_figura, cod_filial, desc_figura, cst_venda, aliq_pis, aliq_cofins, sit) values
(11, 1, 1, 'PIS/COFINS CST 01 - PIS 1.65% - COFINS 7.6%', '01', 1.65, 7.6, 'A');
update est_produto set id_marca = 100001, id_calc_icms = 11, id_figura = 11 where id_produto = 100001;
update seg_tabela set seq = 2 where cod_filial = 1 and tabela = 'est_marca';
update seg_tabela set seq = 1 where cod_filial = 1 and tabela in ('cal_icms', 'cal_icms_uf', 'fis_figura');
-- == end of catalog bridge block ==

-- == SPED 0200 sends (MivaNia): units UN and FD (a bale of 6 rice bags at branch 1), stock at
-- branch 1, one supplier of the rice. ==
insert into cad_unidade (id_unidade, cod_unidade, cod_filial, sigla, descricao) values
(100001, 1, 1, 'UN', 'UNIDADE'),
(100002, 2, 1, 'FD', 'FARDO');
update est_produto set id_unidade = 100001 where cod_filial = 1;
insert into est_produto_mult_unid (id_produto, cod_filial, cod_barra, id_unidade, fator) values
(100001, 1, '17891000100100', 100002, 6);
insert into est_estoque (id_estoque, id_produto, cod_filial, quantidade) values
(100001, 100001, 1, 40),
(100002, 100002, 1, 25);
insert into cad_pessoa (id_pessoa, nome, cnpj_cpf, insc_estadual, cod_municipio, sit) values
(1, 'CEREALISTA PAULISTA LTDA', '98.765.432/0001-98', '111222333444', '3550308', 'A');
insert into est_fornecedor (id_estfornecedor, cod_estfornecedor, id_produto, cod_filial, id_pessoa, valor_unitario, data) values
(100001, 1, 100001, 1, 1, 19.50, current_date);
update seg_tabela set seq = 2 where cod_filial = 1 and tabela = 'cad_unidade';
update seg_tabela set seq = 1 where cod_filial = 1 and tabela = 'est_fornecedor';
-- == end of SPED 0200 block ==

-- == Fiscal entry (MivaNia): branch 1 prices of the rice and the beans; the rice supplier's code
-- ARZ5 linked to the rice (the beans are found by barcode only, with no supplier link); the purchase
-- operation 1 (stock, billing, location 1, account 10, cost centre 20) and the purchase account. ==
insert into est_produto_preco (id_produto, cod_filial, preco_compra, preco_venda, preco_custo, preco_custo_medio, custo_contabil) values
(100001, 1, 19.50, 27.90, 19.50, 19.50, 19.50),
(100002, 1, 5.80, 8.49, 5.80, 5.80, 5.80);
insert into import_produto (id_imp_prod, cod_imp_prod, cod_filial, id_pessoa, id_produto, codfornecedor, sistema, sit, fracao, tipo_fracao) values
(100001, 1, 1, 1, 100001, 'ARZ5', 'F', 'A', 1, 'M');
update seg_tabela set seq = 1 where cod_filial = 1 and tabela = 'import_produto';
insert into fis_tipo_operacao (id_operacao, cod_filial, cod_operacao, desc_operacao, tipo, movimenta_estoque, gera_faturamento,
    compra_gera_pagar_receber, sem_pagamento, tipo_documento, id_local, id_pl_conta, id_custo, sit) values
(100001, 1, 1, 'COMPRA PARA COMERCIALIZACAO', 'E', 'S', 'S', 'S', 'N', 'NF', 1, 10, 20, 'A');
insert into ciap_plano_conta (id_pl_contabil, cod_filial, cod_cta, nome_cta, sit) values
(100001, 1, '2.1.01.01.00.00', 'COMPRA DE MERCADORIAS', 'A');
-- == end of fiscal entry block ==

-- == Products (MivaNia product list and products/filters): branch 1's catalog groups MERCEARIA
-- (subgroup GRAOS, department CEREAIS, section CESTA BASICA: the rice and the beans) and BEBIDAS
-- (subgroup REFRIGERANTES: the soda). ==
insert into est_grupo (id_grupo, cod_filial, desc_grupo) values (100001, 1, 'MERCEARIA'), (100002, 1, 'BEBIDAS');
insert into est_subgrupo (id_subgrupo, cod_filial, id_grupo, desc_subgrupo) values (100001, 1, 100001, 'GRAOS'), (100002, 1, 100002, 'REFRIGERANTES');
insert into est_departamento (id_departamento, cod_filial, id_subgrupo, desc_departamento) values (100001, 1, 100001, 'CEREAIS');
insert into est_secao (id_secao, cod_filial, id_departamento, desc_secao) values (100001, 1, 100001, 'CESTA BASICA');
update est_produto set id_grupo = 100001, id_subgrupo = 100001, id_departamento = 100001, id_secao = 100001 where id_produto in (100001, 100002);
update est_produto set id_grupo = 100002, id_subgrupo = 100002 where id_produto = 100003;
update seg_tabela set seq = 2 where cod_filial = 1 and tabela in ('est_grupo', 'est_subgrupo');
-- == end of products block ==
